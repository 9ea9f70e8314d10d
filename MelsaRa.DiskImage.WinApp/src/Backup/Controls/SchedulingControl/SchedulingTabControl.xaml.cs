/*
 * A WPF user control that shows a backup schedule as editable controls and writes the edits back
 * to a Schedule object. Initialize loads a schedule into the controls, and ApplyToSchedule reads
 * them back into a schedule. In between, handlers for user changes update which rows are visible,
 * revalidate, and raise ScheduleChanged and ValidationChanged. The _updating flag, set only inside
 * Initialize, silences ScheduleChanged while the controls are being filled. Row dividers are
 * recomputed whenever rows are shown or hidden, so only the top visible row lacks a divider.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls.SchedulingControl
{
    public partial class SchedulingTabControl : UserControl
    {
        /// <summary>
        /// True only while Initialize runs; RaiseScheduleChanged checks it so filling the controls
        /// does not report a change to listeners, while ValidationChanged is still raised.
        /// </summary>
        private bool _updating;

        public SchedulingTabControl()
        {
            InitializeComponent();
        }

        public Schedule.RecurrencePattern ScheduleRecurrencePattern
        {
            get
            {
                // The getter checks the options in a fixed order and returns the first one that is
                // checked.
                if (Schedule_Run_Daily.IsChecked == true) return Schedule.RecurrencePattern.Daily;
                if (Schedule_Run_Weekly.IsChecked == true) return Schedule.RecurrencePattern.Weekly;
                if (Schedule_Run_Monthly.IsChecked == true) return Schedule.RecurrencePattern.Monthly;
                if (Schedule_Run_Once.IsChecked == true) return Schedule.RecurrencePattern.Once;
                if (Schedule_Run_Hourly.IsChecked == true) return Schedule.RecurrencePattern.Hourly;
                if (Schedule_Run_Continuous.IsChecked == true) return Schedule.RecurrencePattern.Continuous;
                // When no option is checked, the pattern falls back to Once.
                return Schedule.RecurrencePattern.Once;
            }
            set
            {
                // Only the matching option is set to checked; the others are not cleared here. Any
                // value without its own case, Once included, checks the Once option.
                switch (value)
                {
                    case Schedule.RecurrencePattern.Daily: Schedule_Run_Daily.IsChecked = true; break;
                    case Schedule.RecurrencePattern.Weekly: Schedule_Run_Weekly.IsChecked = true; break;
                    case Schedule.RecurrencePattern.Monthly: Schedule_Run_Monthly.IsChecked = true; break;
                    case Schedule.RecurrencePattern.Hourly: Schedule_Run_Hourly.IsChecked = true; break;
                    case Schedule.RecurrencePattern.Continuous: Schedule_Run_Continuous.IsChecked = true; break;
                    default: Schedule_Run_Once.IsChecked = true; break;
                }
            }
        }

        /// <summary>
        /// Setter only: true collapses the time schedule, run-if-missed and wake-to-run rows, and
        /// false shows them again.
        /// </summary>
        public bool UnattendedOptionsOnly
        {
            set
            {
                var visibility = value ? Visibility.Collapsed : Visibility.Visible;
                TimeSchedulePanel.Visibility = visibility;
                RunIfMissedRow.Visibility = visibility;
                WakeToRunRow.Visibility = visibility;

                // Hiding or showing rows changes which row is first, so the dividers are
                // recomputed.
                UpdateRowDividers(UnattendedRows);
            }
        }

        /// <summary>
        /// Both strings are shown as given; no formatting is applied here.
        /// </summary>
        public void SetRunInfo(string lastRun, string nextRun)
        {
            LastRunValue.Text = lastRun;
            NextRunValue.Text = nextRun;
        }

        /// <summary>
        /// Uses the same rules as UpdateSchedulingControls: Weekly needs at least one day, Hourly
        /// needs a valid end date, and every other pattern passes.
        /// </summary>
        public bool IsValid
        {
            get
            {
                switch (ScheduleRecurrencePattern)
                {
                    case Schedule.RecurrencePattern.Weekly:
                        return WeeklyControl.AtLeastOneDayScheduled;

                    case Schedule.RecurrencePattern.Hourly:
                        return ValidateEndDate();

                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// The pattern and weekly days are set before the Init helpers run. Start time is set
        /// before end time because the end date's blackout range is computed from the start date.
        /// </summary>
        public void Initialize(Schedule schedule)
        {
            _updating = true;

            ScheduleRecurrencePattern = schedule.Recurrence;
            WeeklyControl.ScheduleWeekly = schedule.ScheduleWeekly;

            InitRecurComboBox(schedule);
            InitContinuousIntervalComboBox(schedule);
            InitStartTime(schedule);
            InitEndTime(schedule);
            InitWeekly();
            InitAdvancedOptions(schedule);

            // Runs last, so visibility and validation match the loaded pattern. Its
            // ScheduleChanged is suppressed because _updating is still true.
            UpdateSchedulingControls();

            _updating = false;
        }

        /// <summary>
        /// Loads the check boxes and power action. The action list is filled only once, however
        /// often Initialize is called.
        /// </summary>
        private void InitAdvancedOptions(Schedule schedule)
        {
            RunIfMissedCheckBox.IsChecked = schedule.RunIfMissed;
            WakeToRunCheckBox.IsChecked = schedule.WakeToRun;
            RunOnBatteryCheckBox.IsChecked = schedule.RunOnBattery;
            EmailNotificationCheckBox.IsChecked = schedule.EmailNotification;

            // The battery row is shown only when PowerStatus.HasBattery returns true.
            // ApplyToSchedule then reads a hidden row as false.
            RunOnBatteryRow.Visibility = PowerStatus.HasBattery() ? Visibility.Visible : Visibility.Collapsed;

            UpdateRowDividers(UnattendedRows);

            if (PostBackupActionComboBox.Items.Count == 0)
            {
                PostBackupActionComboBox.Items.Add(new PostBackupActionItem(SchedulePowerAction.None, Scheduling.Schedule_PostAction_DoNothing));
                PostBackupActionComboBox.Items.Add(new PostBackupActionItem(SchedulePowerAction.Shutdown, Scheduling.Schedule_PostAction_Shutdown));
                PostBackupActionComboBox.Items.Add(new PostBackupActionItem(SchedulePowerAction.Sleep, Scheduling.Schedule_PostAction_Sleep));
                PostBackupActionComboBox.Items.Add(new PostBackupActionItem(SchedulePowerAction.Hibernate, Scheduling.Schedule_PostAction_Hibernate));
            }

            // Selects the first item whose action equals the schedule's action.
            for (var i = 0; i < PostBackupActionComboBox.Items.Count; i++)
            {
                var item = PostBackupActionComboBox.Items[i] as PostBackupActionItem;
                if (item != null && item.Action == schedule.PostBackupAction)
                {
                    PostBackupActionComboBox.SelectedIndex = i;
                    break;
                }
            }

            // When no item matched, the first item is selected, which is the do-nothing action.
            if (PostBackupActionComboBox.SelectedIndex < 0)
            {
                PostBackupActionComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the control state into the given schedule. The recurrence pattern itself is not
        /// written here; callers read ScheduleRecurrencePattern for that.
        /// </summary>
        public void ApplyToSchedule(Schedule schedule)
        {
            schedule.StartBoundary = GetStartTime();
            schedule.ScheduleWeekly = WeeklyControl.ScheduleWeekly;
            // Index 0 shows "1", so index + 1 is the recurrence count. For example, index 2 gives
            // RecurEvery 3, and no selection (-1) gives 0.
            schedule.RecurEvery = RecurComboBox.SelectedIndex + 1;
            schedule.EndBoundary = GetEndTime();
            var interval = ContinuousIntervalComboBox.SelectedItem as ContinuousIntervalItem;
            // With no interval item selected, the interval is stored as 0 seconds.
            schedule.ContinuousInterval = interval != null ? interval.Seconds : 0;
            schedule.RunIfMissed = RunIfMissedCheckBox.IsChecked == true;
            schedule.EmailNotification = EmailNotificationCheckBox.IsChecked == true;
            // While the wake row is hidden, the schedule keeps its existing WakeToRun value
            // instead of reading the check box.
            schedule.WakeToRun = WakeToRunRow.Visibility != Visibility.Visible ? schedule.WakeToRun : WakeToRunCheckBox.IsChecked == true;
            // A hidden battery row always stores false, even if the check box is checked.
            schedule.RunOnBattery = RunOnBatteryRow.Visibility == Visibility.Visible && RunOnBatteryCheckBox.IsChecked == true;
            // With no selected action item, None is stored.
            schedule.PostBackupAction = PostBackupActionComboBox.SelectedItem is PostBackupActionItem actionItem
                ? actionItem.Action
                : SchedulePowerAction.None;
        }

        /// <summary>
        /// Pairs a power action with its display label for the post-backup combo box.
        /// </summary>
        private sealed class PostBackupActionItem
        {
            public PostBackupActionItem(SchedulePowerAction action, string label)
            {
                Action = action;
                Label = label;
            }

            public SchedulePowerAction Action { get; }
            public string Label { get; }

            /// <summary>
            /// The combo box shows each item through ToString, so this makes the label the visible
            /// text.
            /// </summary>
            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Shows the rows that belong to the current pattern, recomputes dividers, reports validity
        /// and raises ScheduleChanged. It runs on pattern changes and at the end of Initialize.
        /// </summary>
        public void UpdateSchedulingControls()
        {
            // Collapsed up front, so only the Monthly case shows it again.
            MonthlyPanel.Visibility = Visibility.Collapsed;

            // Set the correct control
            bool validationPassed;

            switch (ScheduleRecurrencePattern)
            {
                case Schedule.RecurrencePattern.Monthly:
                    WeeklyRow.Visibility = Visibility.Collapsed;
                    ContinuousPanel.Visibility = Visibility.Collapsed;
                    EndDatePanel.Visibility = Visibility.Collapsed;
                    RecurPanel.Visibility = Visibility.Collapsed;
                    MonthlyPanel.Visibility = Visibility.Visible;
                    UpdateMonthlyText();
                    validationPassed = true;
                    break;

                case Schedule.RecurrencePattern.Daily:
                    WeeklyRow.Visibility = Visibility.Collapsed;
                    ContinuousPanel.Visibility = Visibility.Collapsed;
                    EndDatePanel.Visibility = Visibility.Collapsed;
                    RecurTextBlock.Text = Scheduling.Schedule_Days;
                    RecurPanel.Visibility = Visibility.Visible;
                    validationPassed = true;
                    break;

                case Schedule.RecurrencePattern.Hourly:
                    WeeklyRow.Visibility = Visibility.Collapsed;
                    ContinuousPanel.Visibility = Visibility.Collapsed;
                    EndDatePanel.Visibility = Visibility.Visible;
                    RecurTextBlock.Text = Scheduling.Schedule_Recur_Hours;
                    RecurPanel.Visibility = Visibility.Visible;
                    validationPassed = ValidateEndDate();
                    break;

                case Schedule.RecurrencePattern.Weekly:
                    WeeklyRow.Visibility = Visibility.Visible;
                    ContinuousPanel.Visibility = Visibility.Collapsed;
                    EndDatePanel.Visibility = Visibility.Collapsed;
                    RecurTextBlock.Text = Scheduling.Schedule_Weeks;
                    RecurPanel.Visibility = Visibility.Visible;
                    validationPassed = WeeklyControl.AtLeastOneDayScheduled;
                    break;

                case Schedule.RecurrencePattern.Continuous:
                    WeeklyRow.Visibility = Visibility.Collapsed;
                    RecurPanel.Visibility = Visibility.Collapsed;
                    ContinuousPanel.Visibility = Visibility.Visible;
                    EndDatePanel.Visibility = Visibility.Collapsed;
                    validationPassed = true;
                    break;

                case Schedule.RecurrencePattern.Once:
                default:
                    WeeklyRow.Visibility = Visibility.Collapsed;
                    ContinuousPanel.Visibility = Visibility.Collapsed;
                    EndDatePanel.Visibility = Visibility.Collapsed;
                    RecurPanel.Visibility = Visibility.Collapsed;
                    validationPassed = true;
                    break;
            }

            // Uses the visibility set above, so it must follow the switch.
            UpdateRowDividers(ScheduleRows);

            // Raised on every call, including during Initialize, so listeners can enable or
            // disable saving.
            ValidationChanged?.Invoke(this, validationPassed);
            RaiseScheduleChanged();
        }

        public event EventHandler ScheduleChanged;

        /// <summary>
        /// Does nothing while _updating is true.
        /// </summary>
        private void RaiseScheduleChanged()
        {
            if (!_updating)
            {
                ScheduleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler<bool> ValidationChanged;

        /// <summary>
        /// Walks the Border children in order. The first visible one gets no border and each later
        /// visible one gets a 1-pixel top border. For example, with A collapsed and B and C
        /// visible, B gets 0 and C gets a top line. Children that are not Borders are skipped.
        /// </summary>
        private static void UpdateRowDividers(Panel rows)
        {
            var first = true;
            foreach (var child in rows.Children)
            {
                var border = child as Border;
                if (border == null || border.Visibility != Visibility.Visible) continue;
                border.BorderThickness = first ? new Thickness(0) : new Thickness(0, 1, 0, 0);
                first = false;
            }
        }

        private void Scheduling_CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            UpdateSchedulingControls();
        }

        private void StartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // May move the end date forward to the new start date, so it runs before the hourly
            // validation below.
            UpdateEndDateBlackoutDates();

            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }

            UpdateMonthlyText();
            RaiseScheduleChanged();
        }

        /// <summary>
        /// Fills the monthly text from the start date's day of month.
        /// </summary>
        private void UpdateMonthlyText()
        {
            // Returns without change when either text element is null.
            if (MonthlyDayText == null || MonthlyShortMonthsText == null)
            {
                return;
            }

            // With no start date selected, today's day of month is used.
            var day = (StartDate.SelectedDate ?? DateTime.Today).Day;

            MonthlyDayText.Text = string.Format(Scheduling.Schedule_Monthly_Day, day);
            MonthlyShortMonthsText.Text = string.Format(Scheduling.Schedule_Monthly_ShortMonths, day);
            // The short-months note appears only for days 29 to 31. For example, day 30 shows it
            // and day 15 hides it.
            MonthlyShortMonthsText.Visibility = day > 28 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Only the Hourly pattern validates against times, so only that pattern revalidates here.
        /// </summary>
        private void StartTime_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }
            RaiseScheduleChanged();
        }

        /// <summary>
        /// Adds the choices "1" through "31" and selects the stored RecurEvery. Values of 0 or
        /// below select "1".
        /// </summary>
        private void InitRecurComboBox(Schedule schedule)
        {
            // The list is cleared first, so calling Initialize again keeps 31 entries.
            RecurComboBox.Items.Clear();
            for (var i = 0; i < 31; i++)
            {
                RecurComboBox.Items.Add(string.Format("{0}", i + 1));
            }
            RecurComboBox.SelectedIndex = schedule.RecurEvery > 0 ? schedule.RecurEvery - 1 : 0;
        }

        /// <summary>
        /// Builds a fixed list of intervals in seconds, from immediate (0) to 24 hours (86400),
        /// then selects the stored interval.
        /// </summary>
        private void InitContinuousIntervalComboBox(Schedule schedule)
        {
            ContinuousIntervalComboBox.Items.Clear();
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(0, Scheduling.Recurrence_Continuous_Immediate_Short));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(300, string.Format(Scheduling.Interval_Minutes, 5)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(600, string.Format(Scheduling.Interval_Minutes, 10)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(900, string.Format(Scheduling.Interval_Minutes, 15)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(1800, string.Format(Scheduling.Interval_Minutes, 30)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(3600, Scheduling.Interval_OneHour));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(7200, string.Format(Scheduling.Interval_Hours, 2)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(14400, string.Format(Scheduling.Interval_Hours, 4)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(28800, string.Format(Scheduling.Interval_Hours, 8)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(43200, string.Format(Scheduling.Interval_Hours, 12)));
            ContinuousIntervalComboBox.Items.Add(new ContinuousIntervalItem(86400, string.Format(Scheduling.Interval_Hours, 24)));

            var currentInterval = schedule.ContinuousInterval;
            var matched = false;
            // An exact match in seconds selects that item directly.
            for (var i = 0; i < ContinuousIntervalComboBox.Items.Count; i++)
            {
                var item = ContinuousIntervalComboBox.Items[i] as ContinuousIntervalItem;
                if (item != null && item.Seconds == currentInterval)
                {
                    ContinuousIntervalComboBox.SelectedIndex = i;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                if (currentInterval == 0)
                {
                    ContinuousIntervalComboBox.SelectedIndex = 0;
                }
                else
                {
                    // Find closest match
                    var closestIndex = 0;
                    // Starts with item 0 as the best match and looks for a strictly smaller
                    // difference, so ties keep the earlier, shorter interval. For example, 1000
                    // seconds gives differences of 1000, 700, 400 and 100 for the first four
                    // items, so the 15-minute item is chosen. At 450 seconds, 300 and 600 tie, and
                    // 300 is kept.
                    var closestDiff = Math.Abs(((ContinuousIntervalItem)ContinuousIntervalComboBox.Items[0]).Seconds - currentInterval);
                    for (var i = 1; i < ContinuousIntervalComboBox.Items.Count; i++)
                    {
                        var item = ContinuousIntervalComboBox.Items[i] as ContinuousIntervalItem;
                        if (item == null) continue;
                        var diff = Math.Abs(item.Seconds - currentInterval);
                        if (diff < closestDiff)
                        {
                            closestDiff = diff;
                            closestIndex = i;
                        }
                    }
                    ContinuousIntervalComboBox.SelectedIndex = closestIndex;
                }
            }
        }

        private void InitStartTime(Schedule schedule)
        {
            // Cleared before the date is set, so a range left by an earlier Initialize cannot
            // cover the new start date.
            StartDate.BlackoutDates.Clear();
            StartDate.SelectedDate = schedule.StartBoundary.Date;
            // The blackout limit is the earlier of the stored start date and now. A start date in
            // the past therefore stays selectable, while a future start only blocks days before
            // today.
            var maxBlackoutDate = schedule.StartBoundary.Date;
            if (maxBlackoutDate > DateTime.Now)
            {
                maxBlackoutDate = DateTime.Now;
            }
            // Blocks every day up to the day before the limit.
            StartDate.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, maxBlackoutDate.AddDays(-1)));
            StartTime.Init(schedule.StartBoundary);
        }

        /// <summary>
        /// A schedule with an end boundary checks the end-date box and shows that date and time.
        /// Without one, the box is cleared and no end date is selected.
        /// </summary>
        private void InitEndTime(Schedule schedule)
        {
            if (schedule.EndBoundary.HasValue)
            {
                EnableEndDateCheckBox.IsChecked = true;
                EndDate.SelectedDate = schedule.EndBoundary.Value.Date;
                EndTime.Init(schedule.EndBoundary.Value);
            }
            else
            {
                EnableEndDateCheckBox.IsChecked = false;
                EndDate.SelectedDate = null;
                // Without an end boundary, the end time control defaults to 18:00 today.
                EndTime.Init(DateTime.Now.Date.AddHours(18));
            }

            // The blackout dates depend on the start date, which InitStartTime has already set.
            UpdateEndDateBlackoutDates();
            UpdateEndDateControlsEnabled();
        }

        private void InitWeekly()
        {
            WeeklyControl.Init();
        }

        /// <summary>
        /// Adds the selected time of day to the selected date. With no time, midnight is used. With
        /// no date, today is used.
        /// </summary>
        public DateTime GetStartTime()
        {
            if (StartDate.SelectedDate.HasValue)
            {
                return StartDate.SelectedDate.Value + StartTime.SelectedTime.GetValueOrDefault();
            }
            return DateTime.Now.Date + StartTime.SelectedTime.GetValueOrDefault();
        }

        /// <summary>
        /// Returns null unless the end-date box is checked and a date is selected. A missing time
        /// gives midnight.
        /// </summary>
        public DateTime? GetEndTime()
        {
            if (EnableEndDateCheckBox.IsChecked == true && EndDate.SelectedDate.HasValue)
            {
                return EndDate.SelectedDate.Value + EndTime.SelectedTime.GetValueOrDefault();
            }
            return null;
        }

        /// <summary>
        /// Both the panel's visibility and the date and time controls follow the check box.
        /// </summary>
        private void UpdateEndDateControlsEnabled()
        {
            var isEnabled = EnableEndDateCheckBox.IsChecked == true;
            EndDateSchedulePanel.Visibility = isEnabled ? Visibility.Visible : Visibility.Collapsed;
            EndDate.IsEnabled = isEnabled;
            EndTime.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Keeps the end date from falling before the start date, using today when no start is
        /// selected.
        /// </summary>
        private void UpdateEndDateBlackoutDates()
        {
            EndDate.BlackoutDates.Clear();
            var maxBlackoutDate = StartDate.SelectedDate ?? DateTime.Now.Date;
            // An end date before the limit is moved forward to it. A null end date is left alone.
            if (EndDate.SelectedDate.HasValue && EndDate.SelectedDate.Value < maxBlackoutDate)
            {
                EndDate.SelectedDate = maxBlackoutDate;
            }
            // Clears the old range above, then adds a new one, so moving the start date earlier
            // opens those days again.
            EndDate.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, maxBlackoutDate.AddDays(-1)));
        }

        /// <summary>
        /// Passes when no end date is used. Otherwise the combined end date and time must be
        /// strictly after the start. For example, start 09:00 and end 09:00 on the same day fails.
        /// </summary>
        private bool ValidateEndDate()
        {
            if (EnableEndDateCheckBox.IsChecked != true) return true;

            var endDate = EndDate.SelectedDate;
            if (!endDate.HasValue) return true;

            var startTime = (DateTime?)GetStartTime();
            var endTime = GetEndTime();

            if (!startTime.HasValue || !endTime.HasValue) return false;

            return endTime.GetValueOrDefault() > startTime.GetValueOrDefault();
        }

        /// <summary>
        /// Checking the box sets the end to exactly 24 hours after the current start. For example,
        /// a start at 22:30 today gives an end at 22:30 tomorrow.
        /// </summary>
        private void EnableEndDate_Checked(object sender, RoutedEventArgs e)
        {
            // Default end time: 24 hours from start time
            var start = GetStartTime();
            var end = start.AddHours(24);
            EndDate.SelectedDate = end.Date;
            EndTime.Init(end);
            UpdateEndDateControlsEnabled();

            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }
            RaiseScheduleChanged();
        }

        private void EnableEndDate_Unchecked(object sender, RoutedEventArgs e)
        {
            // Clearing the date makes GetEndTime return null.
            EndDate.SelectedDate = null;
            UpdateEndDateControlsEnabled();

            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }
            RaiseScheduleChanged();
        }

        /// <summary>
        /// The same pattern as the other date and time handlers: only Hourly revalidates, and every
        /// change is reported.
        /// </summary>
        private void EndDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }
            RaiseScheduleChanged();
        }

        private void EndTime_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (ScheduleRecurrencePattern == Schedule.RecurrencePattern.Hourly)
            {
                ValidationChanged?.Invoke(this, ValidateEndDate());
            }
            RaiseScheduleChanged();
        }

        /// <summary>
        /// These selection and option handlers only report a change. Values are read later by
        /// ApplyToSchedule.
        /// </summary>
        private void RecurComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RaiseScheduleChanged();
        }

        private void WeeklyControl_SelectionChanged(object sender, RoutedEventArgs e)
        {
            RaiseScheduleChanged();
        }

        private void ContinuousInterval_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RaiseScheduleChanged();
        }

        private void AdvancedOption_Changed(object sender, RoutedEventArgs e)
        {
            RaiseScheduleChanged();
        }

        private void PostBackupAction_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RaiseScheduleChanged();
        }

        private void EmailSetupButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the settings dialog at its "notifications" page, owned by this control's
            // window. Nothing happens if MainWindow.Instance is null.
            MainWindow.Instance?.OpenSettingsDialog("notifications", Window.GetWindow(this));
        }
    }
}
