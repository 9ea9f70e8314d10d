/*
 * A card for one backup set, bound to a BackupSetViewModel through DataContext, that reports
 * clicks to its owner through BackupSetSelectedCallback. A click on the card raises Manage unless
 * the card is read-only or the schedule hyperlink has just handled that click. The hyperlink opens
 * the schedule dialog, and a confirmed schedule is saved, shown on the card and announced to the
 * main window. ClickHandled carries the hyperlink's click over to the card's click handler.
 */
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups
{
    /// <summary>
    /// Interaction logic for BackupSetControl.xaml
    /// </summary>
    public partial class BackupSetControl : UserControl
    {
        /// <summary>
        /// Receives the event and the card's view model, passed as object.
        /// </summary>
        public Action<BackupSetEventEnum, object> BackupSetSelectedCallback { get; set; }

        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(BackupSetControl));
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public BackupSetControl() => this.InitializeComponent();

        public void Refresh() => ((BackupSetViewModel)DataContext)?.Refresh();
        public void Reset() => Refresh();

        private void Button_Click(BackupSetEventEnum backupSetEventEnum)
        {
            var backupSetViewModel = (BackupSetViewModel)DataContext;
            // With no view model bound, no event is raised.
            if (backupSetViewModel == null) return;
            BackupSetSelectedCallback?.Invoke(backupSetEventEnum, backupSetViewModel);
        }

        /// <summary>
        /// Whole card is one button. Skipped once when the schedule hyperlink on the card
        /// has just handled the click.
        /// </summary>
        private void Manage_Click(object sender, RoutedEventArgs e)
        {
            if (!IsReadOnly && !ClickHandled)
            {
                Button_Click(BackupSetEventEnum.Manage);
                e.Handled = true;
            }

            // Cleared on every card click, so a hyperlink click suppresses only the next card
            // click.
            ClickHandled = false;
        }

        /// <summary>Hyperlink click → open the schedule dialog.</summary>
        private void RecurrencePattern_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ShowScheduleDialog();
            e.Handled = true;
            // Lets the card's Manage_Click skip this click once.
            ClickHandled = true;
        }

        private bool ClickHandled;

        private void ShowScheduleDialog()
        {
            var backupSetViewModel = (BackupSetViewModel)DataContext;

            // The task is written only if the dialog returns true, and the settings are saved only
            // if both steps succeed.
            if (SchedulingHelper.ShowScheduleDialog(backupSetViewModel.BackupSet, false)
                && ScheduleWriteTaskHelper.TryWriteTask(backupSetViewModel.BackupSet,
                   App.RunInBackground, nameof(BackupSetControl)))
            {
                MelsaRa.DiskImage.Shared.Configuration.SharedConfig.GlobalSettings.Save(false);
                backupSetViewModel.UpdateSchedule();

                MelsaRa.DiskImage.WinApp.Main.MainWindow.Instance?.BackupsChanged();
            }
        }
    }
}
