/*
 * Lets a combo box choose the strategy for a scheduled backup and reports each selection change
 * through an optional callback. The BackupStrategy property converts between combo box indices and
 * strategies, and the first entry (index 0) stands for no strategy.
 */
using System;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls.SchedulingControl;

public partial class BackupStrategyControl : UserControl
{
    public ScheduledBackupStrategy? BackupStrategy
    {
        // Indices 1 to 4 map to the four strategies; index 0, or any other index such as -1 when
        // nothing is selected, reads back as null.
        get => BackupStrategyComboBox.SelectedIndex switch
        {
            1 => ScheduledBackupStrategy.Full,
            2 => ScheduledBackupStrategy.Differential,
            3 => ScheduledBackupStrategy.ForcedDifferential,
            4 => ScheduledBackupStrategy.Incremental,
            _ => null
        };
        set
        {
            // Null, or a strategy without a listed index, selects index 0.
            BackupStrategyComboBox.SelectedIndex = value switch
            {
                ScheduledBackupStrategy.Full => 1,
                ScheduledBackupStrategy.Differential => 2,
                ScheduledBackupStrategy.ForcedDifferential => 3,
                ScheduledBackupStrategy.Incremental => 4,
                _ => 0
            };
        }
    }

    public Action? BackupStrategyChangedCallback;

    public BackupStrategyControl()
    {
        InitializeComponent();
    }
    private void BackupStrategyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The callback takes no arguments, so the listener reads BackupStrategy itself.
        BackupStrategyChangedCallback?.Invoke();
    }
}
