using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

/// <summary>
/// Represents a visual card that displays a backup set. Displays the backup
/// target name, icon, and status information; a click on the card runs the
/// action that fits the card's mode, and further actions sit in an overflow
/// context menu.
/// </summary>
public partial class BackupSetCardControl : UserControl
{
    /// <summary>
    /// Identifies the Mode dependency property. Determines how the card
    /// is presented and which actions or UI behaviors are enabled.
    /// </summary>
    /// <remarks>
    /// Changing this property updates the visual layout without creating
    /// a new card instance. Default value is <see cref="BackupSetCardMode.BackupSets"/>.
    /// </remarks>
    public static readonly DependencyProperty ModeProperty =
        DependencyProperty.Register(
            nameof(Mode),
            typeof(BackupSetCardMode),
            typeof(BackupSetCardControl),
            new PropertyMetadata(BackupSetCardMode.BackupSets));

    /// <summary>
    /// Identifies the CompactMode dependency property.
    /// Determines whether secondary action buttons are shown inline or
    /// folded into the overflow menu for compact layouts.
    /// </summary>
    /// <remarks>
    /// Disabled by default to prioritize clarity and accessible actions.
    /// </remarks>
    public static readonly DependencyProperty CompactModeProperty =
        DependencyProperty.Register(
            nameof(CompactMode),
            typeof(bool),
            typeof(BackupSetCardControl),
            new PropertyMetadata(false));

    /// <summary>
    /// Identifies the ShowActions dependency property.
    /// Determines whether action controls are visible on the card.
    /// </summary>
    public static readonly DependencyProperty ShowActionsProperty =
        DependencyProperty.Register(
            nameof(ShowActions),
            typeof(bool),
            typeof(BackupSetCardControl),
            new PropertyMetadata(true));

    public BackupSetCardMode Mode
    {
        get => (BackupSetCardMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public bool CompactMode
    {
        get => (bool)GetValue(CompactModeProperty);
        set => SetValue(CompactModeProperty, value);
    }

    public bool ShowActions
    {
        get => (bool)GetValue(ShowActionsProperty);
        set => SetValue(ShowActionsProperty, value);
    }

    public BackupSetCardControl()
    {
        InitializeComponent();
        SizeChanged += OnCardSizeChanged;
    }

    /// <summary>
    /// Backed by <see cref="IsCondensedProperty"/>. Set from the card's own
    /// width; when condensed, the description gets a full-width wrapping line
    /// instead of being squeezed beside the action buttons.
    /// </summary>
    public bool IsCondensed
    {
        get => (bool)GetValue(IsCondensedProperty);
        private set => SetValue(IsCondensedPropertyKey, value);
    }

    private static readonly DependencyPropertyKey IsCondensedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsCondensed),
            typeof(bool),
            typeof(BackupSetCardControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsCondensedProperty =
        IsCondensedPropertyKey.DependencyProperty;

    /// <summary>
    /// Two-way hysteresis around 780: condense below 760, un-condense again
    /// from 800 - the gap stops the boundary width flip-flopping as the
    /// wrapped actions row adds or removes its own height.
    /// </summary>
    public const double CondensedThresholdWidth = 780.0;

    /// <summary>
    /// Worked example: when not condensed, 759 condenses and 760 does not; once condensed, 799
    /// stays condensed and 800 restores the wide layout.
    /// </summary>
    private void OnCardSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var next = IsCondensed
            ? e.NewSize.Width < CondensedThresholdWidth + 20
            : e.NewSize.Width < CondensedThresholdWidth - 20;
        // Setting only on a real change avoids re-running the layout triggers on every resize.
        if (IsCondensed != next)
        {
            IsCondensed = next;
        }
    }

    private void OverflowMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // The menu sits outside the visual tree, so it gets the card's DataContext here for
            // its command bindings.
            button.ContextMenu.DataContext = button.DataContext;
            button.ContextMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// A running backup takes precedence over the mode and brings the progress window forward.
    /// Without a main window the click falls through to the mode action.
    /// </summary>
    private void CardBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not BackupSetCardViewModel vm) return;

        // While a backup is running, the whole card opens the progress window.
        if (vm.Status == BackupSetCardStatus.Running)
        {
            var owner = MainWindow.Instance;
            if (owner is not null)
            {
                owner.BringProgressToForeground();
                e.Handled = true;
                return;
            }
        }

        // The whole card is one click target, so the action follows the card's
        // own mode.
        ICommand? command = null;

        switch (Mode)
        {
            case BackupSetCardMode.Restore:
                // Only an unavailable set that still has undeleted files gets the explanation;
                // otherwise the restore command decides.
                if (!vm.IsAvailable && HasAnyBackupFile(vm))
                {
                    // The files exist, the record is unconfigured - stepping in
                    // names the condition instead of performing an action that
                    // can only refuse.
                    ExplainUnreachableCard(vm);
                    e.Handled = true;
                    return;
                }
                command = vm.Commands?.ViewRestorePointsCommand;
                break;
            case BackupSetCardMode.BackupSets:
                command = vm.Commands?.ViewDetailsCommand;
                break;
            case BackupSetCardMode.Actions:
                command = vm.Commands?.RunTaskNowCommand;
                break;
        }

        // The click is marked handled only when a command actually ran, so an unmatched or
        // disabled mode lets it bubble on.
        if (command is not null && command.CanExecute(vm))
        {
            command.Execute(vm);
            e.Handled = true;
        }
    }

    private static bool HasAnyBackupFile(BackupSetCardViewModel vm)
    {
        var files = vm.BackupSetViewModel?.BackupSet?.BackupFiles;
        // Null at any step, or an empty file list, counts as no backup file.
        return files?.Any(f => !f.FileDeleted) == true;
    }

    private static void ExplainUnreachableCard(BackupSetCardViewModel vm)
    {
        MessageBoxEx.Show(
            string.Format(MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetCard_Unavailable_NotAccessible, vm.TargetDescription),
            MelsaRa.DiskImage.Resources.Properties.Resources.BackupSetCard_Unavailable_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
