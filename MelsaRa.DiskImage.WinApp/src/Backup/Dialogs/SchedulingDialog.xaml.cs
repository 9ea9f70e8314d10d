/*
 * Modal WPF dialog that edits a copy of a backup schedule, which runs either on a time pattern set
 * in the embedded scheduling control or when the target device is connected, with start and
 * next-run delays. The constructor fills the controls from the copy, and the mode then either
 * shows the "Run on" radios or forces one scope and hides them. Later changes go through
 * UpdateTabs or the control's events into UpdateScheduledRunsTexts, which writes the current
 * control state back into NewSchedule to render the last-run and next-run texts. OK and Remove
 * close with DialogResult true and Cancel with false, after which callers read NewSchedule and
 * RunImmediately.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs
{

    /// <summary>
    /// Interaction logic for SchedulingDialog.xaml
    /// </summary>
    // -----------------------------------------------------------------------------------
    public partial class SchedulingDialog : Window
    {
        // -----------------------------------------------------------------------------------
        public enum SchedulingDialogMode
        {
            Full,
            ScheduleOnly,
            HotplugOnly
        }

        // -----------------------------------------------------------------------------------
        public Schedule NewSchedule { get; private set; }   // NewSchedule is for SchedulingDialogMode.Full in Computer Manger
                                                            // and one-time run for SchedulingDialogMode.HotplugOnly in Backup Manger

        public bool RunImmediately { get; private set; }    // Run backup immediatley together with schedule setup in Computer Manger

        /// <summary>
        /// Read only when building the last-run text; a null value is passed to
        /// ScheduleViewModel.DisplayLastRun as it is.
        /// </summary>
        DateTime? LastBackupDate;

        /// <summary>
        /// Stays true until the end of the constructor, so the Init and ApplyMode calls, which
        /// reach UpdateScheduledRunsTexts through UpdateTabs, neither read half-filled controls nor
        /// write them into NewSchedule.
        /// </summary>
        private Boolean Intializing = true;

        /// <summary>
        /// Set only around InitScheduling; while it is true, UpdateScheduledRunsTexts skips
        /// SaveToNewSchedule so that loading the control does not write its partial state back.
        /// </summary>
        private bool Updating = false;

        // -----------------------------------------------------------------------------------
        List<string> BackupOptions = new List<string>
        {
            Scheduling.BackupOption_UseStrategy,
            Scheduling.BackupOption_Full,
            Scheduling.BackupOption_Incremental,
            Scheduling.BackupOption_Differential
        };

        SchedulingDialogMode Mode;  // Full   ... Shows entire dialog incl. "Run on" Computer/Target Controls 
                                    //            (Computer Manger - SchedulingDialogMode.Full)
                                    // Schedule  ... Shows only Schedling Controls
                                    // Hotplug   ... Shows only Hotplug Controls
                                    //            (Used in Backup and Computer Manger --> SchedulingDialogMode.ScheduleOnly) 
                                    //            (Used in Backup Manager --> SchedulingDialogMode.HotplugOnly)

        bool RemoveRequested = false;

        // -----------------------------------------------------------------------------------
        public SchedulingDialog(Schedule schedule,
                                DateTime? lastBackupDate,
                                bool allowRunImmediately,
                                bool runImmediately,
                                bool targetIsDisconnectable,
                                SchedulingDialogMode mode = SchedulingDialogMode.Full)
        {
            InitializeComponent();

            // Mode is fixed for the dialog's lifetime, and UpdateTabs branches on it each time it
            // runs, so it must be set before any of the Init calls below.
            Mode = mode;

            // All edits go to the object returned by Clone(), exposed as NewSchedule; the schedule
            // argument is read again only to decide whether the Remove button is visible.
            NewSchedule = schedule.Clone();

            // Never changed after this; it only feeds the next-run text and is handed back to the
            // caller as passed.
            RunImmediately = runImmediately;

            LastBackupDate = lastBackupDate;

            this.CenterWindow();


            // Domain users outside Backup Operators get the scheduling editor and the Run on
            // Schedule radio disabled, plus a visible hint; local users and members of that group
            // keep them enabled.
            if (SchedulingHelper.IsCurrentUserDomainUser &&
                !SchedulingHelper.IsCurrentUserMemberOfBackupOperators)
            {   // User is not a member of the Backup Operators group => Scheduling is disabled
                CurrentUserNotBackupOperator.Visibility = Visibility.Visible;
                SchedulingTabControl.IsEnabled = false;
                RunOnSchedule.IsEnabled = false;
            }
            else
            {
                CurrentUserNotBackupOperator.Visibility = Visibility.Collapsed;
            }

            // Hotplug available only when the target device is hotplug-capable or Hotplug was preconfigured earlier
            bool hotplugAvailable = targetIsDisconnectable || NewSchedule.IsHotplug;
            // Example: a target that is not disconnectable, with IsHotplug false, disables Run on
            // Target and shows the hint; an existing hotplug schedule keeps the radio usable even
            // on such a target.
            RunOnTarget.IsEnabled = hotplugAvailable;
            HotplugDisabledHint.Visibility = hotplugAvailable ? Visibility.Collapsed : Visibility.Visible;

            // Init Scheduling Controls
            InitScheduling();

            // Init Hotplug Controls
            InitHotplug();

            // Init Time-Overview
            InitOverview();

            // Mode-specific setup
            ApplyMode(mode);

            // Remove button only in Full mode for an existing schedule
            RemoveSchedule.Visibility = (mode == SchedulingDialogMode.Full &&
                                         schedule.Recurrence != Schedule.RecurrencePattern.None)
                                        ? Visibility.Visible : Visibility.Collapsed;

            // Only from here on may UpdateScheduledRunsTexts run; the call below is the first that
            // saves control state into NewSchedule, which needs InitHotplug to have filled both
            // delay combos.
            Intializing = false;

            UpdateScheduledRunsTexts();
        }

        // -----------------------------------------------------------------------------------
        // In ScheduleOnly / HotplugOnly mode there are no radio buttons to click, so the
        // scope decides which tab is active and the single-scope group is hidden.
        private void ApplyMode(SchedulingDialogMode mode)
        {
            // Full mode keeps the radio that InitScheduling selected; UpdateTabs has already run
            // from InitOverview.
            if (mode == SchedulingDialogMode.Full)
                return;

            // Forcing the radios overrides the choice made from the stored pattern, so a hotplug
            // schedule opened in ScheduleOnly mode ends with RunOnSchedule checked, and the getter
            // then returns the scheduling control's pattern.
            if (mode == SchedulingDialogMode.ScheduleOnly)
            {
                RunOnTarget.IsChecked = false;
                RunOnSchedule.IsChecked = true;
                Title = Scheduling.SchedulingDialog_Title_ScheduleOnly;
            }
            else
            {
                RunOnSchedule.IsChecked = false;
                RunOnTarget.IsChecked = true;
                Title = Scheduling.SchedulingDialog_Title_HotplugOnly;
            }

            // Mode is not Full here, so this goes to UpdateScopedMode, which hides the radio
            // panel.
            UpdateTabs();
        }

        // -----------------------------------------------------------------------------------
        void SetOK(bool value)
        {
            // Skips the update while the OK field is still null, so callers need not check it.
            if (OK != null)
                OK.IsEnabled = value;
        }
        
        // -----------------------------------------------------------------------------------
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Saves the control state first so that the past-start check sees what the user
            // entered.
            SaveToNewSchedule();

            // Answering No returns with the dialog still open; NewSchedule keeps the saved values
            // until the next save overwrites them.
            if (NewSchedule.IsStartBoundaryInThePast)
            {
                if (MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                        Scheduling.Msg_StartBoundaryInThePast_Text,
                        Scheduling.Msg_StartBoundaryInThePast_Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning,
                        false) == MessageBoxResult.No)
                {
                    return;
                }
            }

            DialogResult = true;
            Close();
        }
        
        // -----------------------------------------------------------------------------------
        private void RemoveSchedule_Click(object sender, RoutedEventArgs e)
        {
            // Set before saving so that the RecurrencePattern getter returns None and
            // SaveToNewSchedule stores None; the other settings are still saved and DialogResult
            // is true, so callers tell removal apart by the recurrence.
            RemoveRequested = true;

            SaveToNewSchedule();

            DialogResult = true;
            Close();
        }
        
        // -----------------------------------------------------------------------------------
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // NewSchedule may still hold values saved while editing, so the false result is the
            // only sign that they are to be discarded.
            DialogResult = false;
            Close();
        }

        // -----------------------------------------------------------------------------------
        private void UpdateButtons()
        {
            // Reads the control's own validity; ValidationChanged below sets OK straight from the
            // event argument instead.
            SetOK(SchedulingTabControl.IsValid);
        }

        #region ---------------------Scheduling-----------------------

        // -----------------------------------------------------------------------------------
        private void InitScheduling()
        {
            Updating = true;
            // Initialize loads the schedule into the tab control before the setter below runs, so
            // the setter's pattern is applied on top of it.
            SchedulingTabControl.Initialize(NewSchedule);
            RecurrencePattern = NewSchedule.Recurrence; // Both RunOn radios default off; this selects the initial mode
            Updating = false;
        }

        // -----------------------------------------------------------------------------------
        void SaveToNewSchedule()
        {
            // The getter resolves the recurrence from the radios and RemoveRequested, then
            // ApplyToSchedule writes the tab control's other settings.
            NewSchedule.Recurrence = RecurrencePattern; // Radio selection (schedule pattern, Run on Target, or removed)
            SchedulingTabControl.ApplyToSchedule(NewSchedule);

            // Hotplug options
            NewSchedule.HotplugStartDelay = HotplugStartDelay;
            // Both hotplug delays are saved in every mode from the selected combo items, so both
            // combos must already hold a selection or the casts in the getters fail.
            NewSchedule.HotplugNextRunDelay = HotplugNextRunDelay;
        }
        #endregion ---------------------Scheduling-----------------------

        // -----------------------------------------------------------------------------------
        private void SchedulingTabControl_ScheduleChanged(object sender, EventArgs e)
        {
            // Every edit in the tab control saves NewSchedule again and refreshes the run texts,
            // once construction has finished.
            UpdateScheduledRunsTexts();
        }

        // -----------------------------------------------------------------------------------
        private void SchedulingTabControl_ValidationChanged(object sender, bool isValid)
        {
            SetOK(isValid);
        }

        #region ---------------------Hotplug-----------------------

        /// <summary>
        /// Seconds taken from the Tag of the selected item; InitStartDelay and InitNextRunDelay
        /// always set a selection, so after InitHotplug both getters have an item to read.
        /// </summary>
        public int HotplugStartDelay => (int)((ComboBoxItem)Hotplug_StartDelay_ComboBox.SelectedItem).Tag;
        public int HotplugNextRunDelay => (int)((ComboBoxItem)Hotplug_NextRunDelay_ComboBox.SelectedItem).Tag;

        private void InitHotplug()
        {
            InitStartDelay();
            InitNextRunDelay();
        }

        // -----------------------------------------------------------------------------------
        private void InitStartDelay()
        {
            // Presets map display text to seconds; the texts are the dictionary keys, so two
            // identical resource strings would throw while this is built.
            Dictionary<string, int> startDelayOptions = new Dictionary<string, int>()
            {
                { Scheduling.Hotplug_StartDelay_None,       0    },
                { Scheduling.Hotplug_StartDelay_5secs,      5    },
                { Scheduling.Hotplug_StartDelay_15secs,     15   },
                { Scheduling.Hotplug_StartDelay_30secs,     30   },
                { Scheduling.Hotplug_StartDelay_1min,       60   },
                { Scheduling.Hotplug_StartDelay_2mins,      120  },
                { Scheduling.Hotplug_StartDelay_5mins,      300  },
                { Scheduling.Hotplug_StartDelay_10mins,     600  },
                { Scheduling.Hotplug_StartDelay_30mins,     1800 },
            };

            // Keep current settings
            int customIndex = -1;
            foreach (var option in startDelayOptions)
            {
                // Example: a stored delay of 60 matches the fifth preset, so customIndex becomes 4
                // before that item is added, and index 4 is selected.
                if (option.Value == NewSchedule.HotplugStartDelay)
                    customIndex = Hotplug_StartDelay_ComboBox.Items.Count;

                ComboBoxItem item = new ComboBoxItem()
                {
                    Content = option.Key,
                    Tag = option.Value
                };

                Hotplug_StartDelay_ComboBox.Items.Add(item);
            }

            // Add custom only if value is not found in the presets
            if (customIndex == -1)
            {
                // Example: a stored delay of 45 matches no preset, so after the nine presets a
                // Custom item with Tag 45 is added at index 9 and selected, and the value survives
                // the save back.
                customIndex = Hotplug_StartDelay_ComboBox.Items.Count;
                ComboBoxItem item = new ComboBoxItem()
                {
                    Content = Scheduling.Hotplug_StartDelay_Custom,
                    Tag = NewSchedule.HotplugStartDelay
                };
                Hotplug_StartDelay_ComboBox.Items.Add(item);
            }

            Hotplug_StartDelay_ComboBox.SelectedIndex = customIndex;
        }

        // -----------------------------------------------------------------------------------
        private void InitNextRunDelay()
        {
            // Same scheme as the start delay, with thirteen presets in seconds, from none up to
            // four weeks.
            Dictionary<string, int> nextRunDelayOptions = new Dictionary<string, int>()
            {
                { Scheduling.Hotplug_NextRunDelay_None,     0       },
                { Scheduling.Hotplug_NextRunDelay_30mins,   1800    },
                { Scheduling.Hotplug_NextRunDelay_1hour,    3600    },
                { Scheduling.Hotplug_NextRunDelay_4hours,   14400   },
                { Scheduling.Hotplug_NextRunDelay_8hours,   28800   },
                { Scheduling.Hotplug_NextRunDelay_12hours,  43200   },
                { Scheduling.Hotplug_NextRunDelay_1day,     86400   },
                { Scheduling.Hotplug_NextRunDelay_2days,    172800  },
                { Scheduling.Hotplug_NextRunDelay_3days,    259200  },
                { Scheduling.Hotplug_NextRunDelay_5days,    432000  },
                { Scheduling.Hotplug_NextRunDelay_1week,    604800  },
                { Scheduling.Hotplug_NextRunDelay_2weeks,   1209600 },
                { Scheduling.Hotplug_NextRunDelay_4weeks,   2419200 }
            };

            // Keep current settings
            int customIndex = -1;
            foreach (var option in nextRunDelayOptions)
            {
                if (option.Value == NewSchedule.HotplugNextRunDelay)
                    customIndex = Hotplug_NextRunDelay_ComboBox.Items.Count;

                ComboBoxItem item = new ComboBoxItem()
                {
                    Content = option.Key,
                    Tag = option.Value
                };

                Hotplug_NextRunDelay_ComboBox.Items.Add(item);
            }

            // Add custom only if value is not found in presets
            if (customIndex == -1)
            {
                // Example: a stored value of 7200 seconds is not a preset, so a Custom item
                // carrying 7200 is appended at index 13 and selected.
                customIndex = Hotplug_NextRunDelay_ComboBox.Items.Count;
                ComboBoxItem item = new ComboBoxItem()
                {
                    Content = Scheduling.Hotplug_NextRunDelay_Custom,
                    Tag = NewSchedule.HotplugNextRunDelay
                };
                Hotplug_NextRunDelay_ComboBox.Items.Add(item);
            }

            Hotplug_NextRunDelay_ComboBox.SelectedIndex = customIndex;
        }
        #endregion ---------------------Hotplug-----------------------

        #region ---------------------Initialize-----------------------
        private void InitOverview()
        {
            // Runs while Intializing is still true, so the UpdateScheduledRunsTexts call inside
            // UpdateTabs returns at once.
            UpdateTabs();
        }
        #endregion ---------------------Initialize-----------------------

        #region ---------------------Tab visibility-----------------------

        // -----------------------------------------------------------------------------------
        private void RunOn_Click(object sender, RoutedEventArgs e)
        {
            // Both radios route here; UpdateTabs ends in UpdateScheduledRunsTexts, which saves the
            // new radio choice into NewSchedule.
            UpdateTabs();
        }

        // -----------------------------------------------------------------------------------
        private void UpdateTabs()
        {
            if (Mode != SchedulingDialogMode.Full)
            {
                UpdateScopedMode();
                return;
            }

            // Mode Full: the "Run on" radios decide which content is shown.
            ModesPanel.Visibility = Visibility.Visible;

            if (RunOnSchedule.IsChecked != true &&
                RunOnTarget.IsChecked != true)
            {   // Defensive: no selection at all (e.g. dialog opened without a usable schedule) => first enabled radio
                // RunOnSchedule is preferred when enabled; when it is disabled for a domain user
                // outside Backup Operators, Run on Target is taken if hotplug is available, and if
                // neither is enabled nothing gets checked.
                if (RunOnSchedule.IsEnabled)
                    RunOnSchedule.IsChecked = true;
                else if (RunOnTarget.IsEnabled)
                    RunOnTarget.IsChecked = true;
            }

            // A checked but disabled radio counts as not selected; if both flags are false, the
            // scheduling editor is collapsed and the refreshes below are skipped.
            bool isSchedule = RunOnSchedule.IsChecked == true && RunOnSchedule.IsEnabled;
            bool isTarget = RunOnTarget.IsChecked == true && RunOnTarget.IsEnabled;

            // Run on Target restricts the scheduling control to its unattended options
            SchedulingTabControl.UnattendedOptionsOnly = isTarget;
            SchedulingTabControl.Visibility = (isSchedule || isTarget) ? Visibility.Visible : Visibility.Collapsed;

            // Hotplug options (last run, start delay, next run delay)
            HotplugReveal.Visibility = isTarget ? Visibility.Visible : Visibility.Collapsed;

            if (isSchedule || isTarget) // refresh the schedule editor state
                SchedulingTabControl.UpdateSchedulingControls();

            if (isTarget)
                UpdateHotplugControls();

            // UpdateButtons runs here and again inside UpdateScheduledRunsTexts; during
            // construction only this first call has an effect.
            UpdateButtons();
            UpdateScheduledRunsTexts();
        }

        // ScheduleOnly / HotplugOnly → dialog is scoped to one tab
        private void UpdateScopedMode()
        {
            ModesPanel.Visibility = Visibility.Collapsed;

            // The radios are ignored in scoped modes: ScheduleOnly shows the full editor, and
            // HotplugOnly shows the unattended subset plus the hotplug panel, whichever radios are
            // enabled.
            bool isSchedule = Mode == SchedulingDialogMode.ScheduleOnly;

            SchedulingTabControl.UnattendedOptionsOnly = !isSchedule;
            SchedulingTabControl.Visibility = Visibility.Visible;
            HotplugReveal.Visibility = isSchedule ? Visibility.Collapsed : Visibility.Visible;

            SchedulingTabControl.UpdateSchedulingControls();
            if (!isSchedule)
                UpdateHotplugControls();

            UpdateButtons();
            UpdateScheduledRunsTexts();
        }
        #endregion ---------------------Tab visibility-----------------------

        #region ---------------------RecurrencePattern-----------------------

        // The "Run on" radio buttons map to the schedule's recurrence pattern:
        //   RunOnTarget             → Target
        //   RunOnSchedule           → pattern of the scheduling control
        //   RemoveRequested         → None
        public Schedule.RecurrencePattern RecurrencePattern
        {
            get
            {
                // Removal wins over any radio.
                if (RemoveRequested)
                    return Schedule.RecurrencePattern.None;

                // Only the checked state counts here; unlike in UpdateTabs, the enabled state
                // plays no part.
                if (RunOnTarget.IsChecked == true)
                    return Schedule.RecurrencePattern.Hotplug;

                if (RunOnSchedule.IsChecked == true)
                    return SchedulingTabControl.ScheduleRecurrencePattern;

                // With neither radio checked the result is None, the same value that Remove
                // produces.
                return Schedule.RecurrencePattern.None;
            }
            set
            {   // Selecting Run on Schedule shows the Schedule tab, Run on Target the Target tab
                // Example: a Daily schedule checks RunOnSchedule and passes Daily on to the
                // control; None or any other value leaves both radios unchecked and only sets the
                // control to Once, so UpdateTabs then picks a radio.
                switch (value)
                {
                    case Schedule.RecurrencePattern.Hotplug:
                        RunOnTarget.IsChecked = true;
                        break;

                    case Schedule.RecurrencePattern.Once:
                    case Schedule.RecurrencePattern.Continuous:
                    case Schedule.RecurrencePattern.Hourly:
                    case Schedule.RecurrencePattern.Daily:
                    case Schedule.RecurrencePattern.Weekly:
                    case Schedule.RecurrencePattern.Monthly:
                        RunOnSchedule.IsChecked = true;
                        SchedulingTabControl.ScheduleRecurrencePattern = value;
                        break;

                    default:
                        Schedule_Run_Once_Fallback();
                        break;
                }
            }
        }
        #endregion ---------------------RecurrencePattern-----------------------

        // -----------------------------------------------------------------------------------
        private void Schedule_Run_Once_Fallback()
        {
            // No valid pattern selected? Fallback to Run Once
            SchedulingTabControl.ScheduleRecurrencePattern = Schedule.RecurrencePattern.Once;
        }
        
        // -----------------------------------------------------------------------------------
        private void UpdateScheduledRunsTexts()
        {
            // Reached from UpdateTabs, ScheduleChanged and the constructor's last line; this guard
            // makes every call before that last line a no-op.
            if (Intializing)
                return;

            UpdateButtons();

            if (!Updating)
                SaveToNewSchedule();    // Needed for the next time text

            string lastBackup = FirstCharUpper(ScheduleViewModel.DisplayLastRun(LastBackupDate));
            // Both texts are built from NewSchedule rather than from the controls, which is why it
            // is saved above first; the same last-run text also goes to HotplugLastRunValue when
            // that element exists.
            string nextBackup = FirstCharUpper(ScheduleViewModel.ReccurencePattern(NewSchedule, RunImmediately, null, true));

            // Normal controls live inside the Scheduling tab control
            SchedulingTabControl.SetRunInfo(lastBackup, nextBackup);

            // Hotplug "Last Run" value sits outside the inner tabs
            if (HotplugLastRunValue != null)
                HotplugLastRunValue.Text = lastBackup;
        }
        
        // -----------------------------------------------------------------------------------
        private static string FirstCharUpper(string text)
        {
            // Example: "next run today" becomes "Next run today", while null or empty text is
            // returned unchanged; ToUpper uses the current culture.
            if (!string.IsNullOrEmpty(text))
            {
                char firstChar = Char.ToUpper(text[0]);
                return firstChar + text.Substring(1);
            }
            return text;
        }
        
        // -----------------------------------------------------------------------------------
        private void UpdateHotplugControls()
        {
        }
    }
    // -----------------------------------------------------------------------------------
}
