/*
 * Holds a drive view model and a partition count for the panel's markup to bind to. The count is
 * set by the owner and is never computed from Drive here.
 */
using MelsaRa.DiskImage.Shared.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class DriveDetailsPanel : UserControl
{
    public static readonly DependencyProperty DriveProperty =
        DependencyProperty.Register(nameof(Drive), typeof(DiskImagePartitionViewModel), typeof(DriveDetailsPanel));

    /// <summary>
    /// Defaults to 0 until the owner assigns it; nothing here checks it against the drive's actual
    /// partitions.
    /// </summary>
    public static readonly DependencyProperty PartitionsCountProperty =
        DependencyProperty.Register(nameof(PartitionsCount), typeof(int), typeof(DriveDetailsPanel), new PropertyMetadata(0));

    public DiskImagePartitionViewModel Drive
    {
        get => (DiskImagePartitionViewModel)GetValue(DriveProperty);
        set => SetValue(DriveProperty, value);
    }

    public int PartitionsCount
    {
        get => (int)GetValue(PartitionsCountProperty);
        set => SetValue(PartitionsCountProperty, value);
    }

    public DriveDetailsPanel()
    {
        InitializeComponent();
    }
}
