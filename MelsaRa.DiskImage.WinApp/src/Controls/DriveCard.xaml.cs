/*
 * Shows one drive as a card with its partitions. A click on the card raises DriveInvoked for the
 * owner to handle, and a click on a partition row toggles that partition's Selected flag directly
 * on its view model. The count text, HasPartitions, expansion and selection flags are plain
 * properties that the owner sets; none of them is derived here from Drive or Partitions.
 */
using MelsaRa.DiskImage.Shared.ViewModel;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class DriveCard : UserControl
{
    public static readonly DependencyProperty DriveProperty =
        DependencyProperty.Register(nameof(Drive), typeof(DiskImagePartitionViewModel), typeof(DriveCard));

    public static readonly DependencyProperty PartitionsProperty =
        DependencyProperty.Register(nameof(Partitions), typeof(IEnumerable), typeof(DriveCard));

    public static readonly DependencyProperty PartitionCountTextProperty =
        DependencyProperty.Register(nameof(PartitionCountText), typeof(string), typeof(DriveCard), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty HasPartitionsProperty =
        DependencyProperty.Register(nameof(HasPartitions), typeof(bool), typeof(DriveCard), new PropertyMetadata(false));

    /// <summary>
    /// IsExpanded and IsSelected have no change callbacks, and the card never sets them itself, so
    /// the owner drives both.
    /// </summary>
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(DriveCard), new PropertyMetadata(false));

    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(DriveCard), new PropertyMetadata(false));

    public static readonly DependencyProperty IsCheckBoxVisibleProperty =
        DependencyProperty.Register(nameof(IsCheckBoxVisible), typeof(bool), typeof(DriveCard), new PropertyMetadata(true));

    public DiskImagePartitionViewModel Drive
    {
        get => (DiskImagePartitionViewModel)GetValue(DriveProperty);
        set => SetValue(DriveProperty, value);
    }

    public IEnumerable Partitions
    {
        get => (IEnumerable)GetValue(PartitionsProperty);
        set => SetValue(PartitionsProperty, value);
    }

    public string PartitionCountText
    {
        get => (string)GetValue(PartitionCountTextProperty);
        set => SetValue(PartitionCountTextProperty, value);
    }

    public bool HasPartitions
    {
        get => (bool)GetValue(HasPartitionsProperty);
        set => SetValue(HasPartitionsProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public bool IsCheckBoxVisible
    {
        get => (bool)GetValue(IsCheckBoxVisibleProperty);
        set => SetValue(IsCheckBoxVisibleProperty, value);
    }

    /// <summary>
    /// A plain CLR event that only carries RoutedEventArgs, so it does not travel the element tree;
    /// subscribers must attach to the card directly.
    /// </summary>
    public event RoutedEventHandler DriveInvoked;

    public DriveCard()
    {
        InitializeComponent();
    }

    private void CardBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        DriveInvoked?.Invoke(this, new RoutedEventArgs());
    }

    private void PartitionRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Rows whose DataContext is not a partition view model are ignored, and the click is not
        // marked handled.
        if (sender is not FrameworkElement { DataContext: DiskImagePartitionViewModel partition })
        {
            return;
        }

        // A null Selected counts as false: null becomes true, true becomes false, and false
        // becomes true. Marking the event handled keeps handlers higher in the element tree from
        // also reacting to the same click.
        partition.Selected = !(partition.Selected ?? false);
        e.Handled = true;
    }
}
