using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls.SchedulingControl;

/// <summary>
/// Lets the user choose a set of weekdays, and optionally a backup strategy per day.
/// <para>
/// The day selection presents itself as one row of toggle chips. Each chip shows the culture's short
/// weekday name and carries the full weekday name as its tooltip, and the row starts with the culture's
/// first day of the week.
/// </para>
/// <para>
/// Per-day strategies stay behind a button revealing a grid of all seven days.
/// </para>
/// </summary>
public partial class WeeklyControl
{
    public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectionChanged),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(WeeklyControl));

    /// <summary>One weekday's row in the per-day-strategy grid, and its entry in the chip row.</summary>
    private class WeekDay
    {
        public string Name { get; set; }
        public BackupStrategyControl BackupStrategyControl { get; set; }
        public ToggleButton Chip { get; set; }

        public ScheduledBackupStrategy? BackupStrategy
        {
            get => BackupStrategyControl.BackupStrategy;
            set => BackupStrategyControl.BackupStrategy = value;
        }

        public WeekDay(string name)
        {
            Name = name;
            BackupStrategyControl = new BackupStrategyControl();
            Chip = new ToggleButton();
        }
    }

    /// <summary>
    /// Index order is Sunday..Saturday, matching the DayOfWeek numbering used by Init and by the
    /// ShortestDayNames lookup.
    /// </summary>
    private readonly List<WeekDay> WeekDays = new()
    {
        new WeekDay(Scheduling.WeekDay_Sunday),
        new WeekDay(Scheduling.WeekDay_Monday),
        new WeekDay(Scheduling.WeekDay_Tuesday),
        new WeekDay(Scheduling.WeekDay_Wednesday),
        new WeekDay(Scheduling.WeekDay_Thursday),
        new WeekDay(Scheduling.WeekDay_Friday),
        new WeekDay(Scheduling.WeekDay_Saturday)
    };

    /// <summary>True while the chips and the hidden strategies grid are being synchronised with each
    /// other, so writing one end does not bounce back round and stomp the other.</summary>
    private bool _syncing;

    public event RoutedEventHandler SelectionChanged
    {
        add => AddHandler(SelectionChangedEvent, value);
        remove => RemoveHandler(SelectionChangedEvent, value);
    }

    private void RaiseSelectionChangedEvent()
    {
        RaiseEvent(new RoutedEventArgs(SelectionChangedEvent));
    }

    public bool AtLeastOneDayScheduled
    {
        get
        {
            foreach (WeekDay weekDay in WeekDays)
            {
                if (weekDay.BackupStrategy != null)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public ScheduleWeekly ScheduleWeekly
    {
        get
        {
            return new ScheduleWeekly
            {
                Sunday = WeekDays[0].BackupStrategy,
                Monday = WeekDays[1].BackupStrategy,
                Tuesday = WeekDays[2].BackupStrategy,
                Wednesday = WeekDays[3].BackupStrategy,
                Thursday = WeekDays[4].BackupStrategy,
                Friday = WeekDays[5].BackupStrategy,
                Saturday = WeekDays[6].BackupStrategy
            };
        }
        // Strategies are written before the chips are synced, so the chips show the days of the
        // incoming schedule.
        set
        {
            WeekDays[0].BackupStrategy = value.Sunday;
            WeekDays[1].BackupStrategy = value.Monday;
            WeekDays[2].BackupStrategy = value.Tuesday;
            WeekDays[3].BackupStrategy = value.Wednesday;
            WeekDays[4].BackupStrategy = value.Thursday;
            WeekDays[5].BackupStrategy = value.Friday;
            WeekDays[6].BackupStrategy = value.Saturday;

            SyncChips();
        }
    }

    public WeeklyControl()
    {
        InitializeComponent();
    }

    public void Init()
    {
        // The chip row and the grid are built in the order the culture says the week opens with; the
        // index passed on still counts Sunday..Saturday.
        int firstDayOfWeek = (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

        // The grid holds four days in its first column and three in its second.
        InitOneWeekDay(firstDayOfWeek % 7, 0, 0);
        // With Monday first (1), the indexes run 1..6 and then 0, so Sunday lands in the last cell
        // of the second column.
        InitOneWeekDay((firstDayOfWeek + 1) % 7, 1, 0);
        InitOneWeekDay((firstDayOfWeek + 2) % 7, 2, 0);
        InitOneWeekDay((firstDayOfWeek + 3) % 7, 3, 0);
        InitOneWeekDay((firstDayOfWeek + 4) % 7, 0, 1);
        InitOneWeekDay((firstDayOfWeek + 5) % 7, 1, 1);
        InitOneWeekDay((firstDayOfWeek + 6) % 7, 2, 1);

        SyncChips();

        // Days already carrying a strategy other than the default get the grid revealed up front, so
        // those choices are not hidden.
        foreach (WeekDay weekDay in WeekDays)
        {
            // Both conditions are needed: a null strategy means the day is unscheduled, and only a
            // non-default strategy reveals the grid.
            if (weekDay.BackupStrategy != null && weekDay.BackupStrategy != default(ScheduledBackupStrategy))
            {
                WeekDaysGrid.Visibility = Visibility.Visible;

                break;
            }
        }
    }

    private void InitOneWeekDay(int index, int row, int column)
    {
        WeekDay weekDay = WeekDays[index];

        // Chip in the top row.
        weekDay.Chip.Content = ShortDayName(index);
        weekDay.Chip.ToolTip = weekDay.Name;
        weekDay.Chip.SetResourceReference(StyleProperty, "SchedulingDayChipStyle");
        AutomationProperties.SetName(weekDay.Chip, weekDay.Name);

        // The lambda captures this day's object, so each chip updates only its own day. Each call
        // adds another handler, so Init runs once per control.
        weekDay.Chip.Click += (_, _) => DayChip_Click(weekDay);

        DayChipsPanel.Children.Add(weekDay.Chip);

        // Day name label + per-day strategy selector in the hidden per-day grid.
        TextBlock day = new()
        {
            Text = weekDay.Name,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(column > 0 ? 20 : 0, 0, 10, 0)
        };

        Grid.SetRow(day, row);
        // Each day takes two grid columns, label then selector: column 0 uses grid columns 0 and
        // 1, column 1 uses 2 and 3.
        Grid.SetColumn(day, 2 * column);

        WeekDaysGrid.Children.Add(day);

        weekDay.BackupStrategyControl.BackupStrategyChangedCallback = () => DayStrategy_Changed(weekDay);
        weekDay.BackupStrategyControl.Margin = new Thickness(0, 2, 0, 2);

        Grid.SetRow(weekDay.BackupStrategyControl, row);
        Grid.SetColumn(weekDay.BackupStrategyControl, 2 * column + 1);

        WeekDaysGrid.Children.Add(weekDay.BackupStrategyControl);
    }

    /// <summary>The culture's own short name for the weekday at <paramref name="index"/>.</summary>
    private static string ShortDayName(int index)
    {
        // Index must be 0..6 with Sunday at 0. The Scheduling resource culture takes precedence
        // over the UI culture.
        return (Scheduling.Culture ?? CultureInfo.CurrentUICulture).DateTimeFormat.ShortestDayNames[index];
    }

    /// <summary>Mirrors the per-day strategies into the chip row, without raising selection events.</summary>
    private void SyncChips()
    {
        // The flag stays set while IsChecked is written, so strategy callbacks that fire during
        // that write cannot echo back.
        _syncing = true;

        foreach (WeekDay weekDay in WeekDays)
        {
            // A day counts as selected when it has any strategy, including the default one.
            weekDay.Chip.IsChecked = weekDay.BackupStrategy != null;
        }

        _syncing = false;
    }

    private void DayChip_Click(WeekDay weekDay)
    {
        // Writing the strategy fires DayStrategy_Changed. The flag stops it from rewriting the
        // chip the user just clicked and from raising a second event.
        _syncing = true;
        // A newly checked chip gets the default strategy, and an unchecked chip clears it to null,
        // which unschedules the day.
        weekDay.BackupStrategy = weekDay.Chip.IsChecked == true
            ? default(ScheduledBackupStrategy)
            : null;
        _syncing = false;

        RaiseSelectionChangedEvent();
    }

    private void DayStrategy_Changed(WeekDay weekDay)
    {
        // This is set only by SyncChips or DayChip_Click, which update the chips themselves.
        if (_syncing)
        {
            return;
        }

        weekDay.Chip.IsChecked = weekDay.BackupStrategy != null;

        RaiseSelectionChangedEvent();
    }

    private void PerDayStrategyButton_Click(object sender, RoutedEventArgs e)
    {
        WeekDaysGrid.Visibility = WeekDaysGrid.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
}
