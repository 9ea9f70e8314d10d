/*
 * Turns schedules and backup sets into localized display text: recurrence descriptions, last-run
 * and next-run labels, schedule warnings and file-type names. ReccurencePattern is the central
 * formatter. It picks one private helper per recurrence kind, and each helper fills a resource
 * template from the schedule's start and end boundaries, RecurEvery, weekdays or continuous
 * interval. The DisplayNextRun and DisplayRecurrencePattern methods add a resource prefix or
 * choose between that text, the next scheduled time and a not-planned label. Every method is
 * static and keeps no state; the Schedule property only holds the schedule given to the
 * constructor.
 */
namespace MelsaRa.DiskImage.Shared.ViewModel;

public class ScheduleViewModel
{
   #region Properties

   public Logic.Scheduling.Schedule Schedule { get; set; }

   #endregion

   #region Construction

   public ScheduleViewModel(Logic.Scheduling.Schedule schedule)
   {
      Schedule = schedule;
   }

   #endregion

   #region Public Methods (Static)

   /// <summary>
   /// A null backup set passes a null schedule, which yields the none text or the not-planned
   /// label. Run-immediately wording is never used on this path.
   /// </summary>
   public static string ReccurencePattern(Logic.Backup.BackupSet backupSet, string? none = null)
   {
      return ReccurencePattern(backupSet?.Schedule, false, none);
   }

   /// <summary>
   /// Builds a recurrence description for the schedule, then either wraps it in run-immediately
   /// wording or capitalizes it. An empty description falls back to none, or to the not-planned
   /// resource when none is null.
   /// </summary>
   public static string ReccurencePattern(Logic.Scheduling.Schedule schedule, bool runImmediately, string? none = null, bool preview = false)
   {
      string recurrence = string.Empty;

      // In preview mode any non-null schedule whose recurrence is not None is described, even if
      // its task is disabled. Otherwise the task must be enabled. A pattern not listed in the
      // switch leaves the text empty.
      if ((preview ? schedule is not null && schedule.Recurrence != Logic.Scheduling.Schedule.RecurrencePattern.None : schedule?.TaskEnabled ?? false) && schedule is not null)
      {
         var recurrencePattern = schedule.Recurrence;

         switch (recurrencePattern)
         {
            case Logic.Scheduling.Schedule.RecurrencePattern.Once:
               recurrence = RecurrencePatternOnce(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Daily:
               recurrence = RecurrencePatternDaily(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Weekly:
               recurrence = RecurrencePatternWeekly(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Hotplug:
               recurrence = RecurrencePatternHotplug(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Hourly:
               recurrence = RecurrencePatternHourly(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Continuous:
               recurrence = RecurrencePatternContinuous(schedule);
               break;
            case Logic.Scheduling.Schedule.RecurrencePattern.Monthly:
               recurrence = RecurrencePatternMonthly(schedule);
               break;
         }
      }

      // With a description, the template receives the description, start time, RecurEvery and end
      // time. Without one, only the run-immediately text and end time are formatted. A null end
      // time becomes an empty argument.
      if (runImmediately)
      {
         return !string.IsNullOrEmpty(recurrence) ? string.Format(Resources.Properties.Scheduling.ReccurencePattern_RunImmediatelyAndPlanned_Template, recurrence, schedule.StartBoundary.ToString("g"), schedule.RecurEvery, schedule.EndBoundary?.ToString("g")) : string.Format(Resources.Properties.Scheduling.ReccurencePattern_RunImmediatelyOnly, Resources.Properties.Scheduling.RunImmediately, schedule?.EndBoundary?.ToString("g"));
      }

      // Only the non-empty description is capitalized; the fallback texts are returned as they
      // are.
      return !string.IsNullOrEmpty(recurrence) ? FirstCharUpperCase(recurrence) : none ?? Resources.Properties.Scheduling.DisplayNextRun_NotPlanned;
   }

   /// <summary>
   /// Expects at least one character, because Substring(0, 1) throws on an empty string.
   /// </summary>
   private static string FirstCharUpperCase(string text)
   {
      return text.Substring(0, 1).ToUpper() + text.Substring(1);
   }

   private static string RecurrencePatternOnce(Logic.Scheduling.Schedule schedule)
   {
      return string.Format(Resources.Properties.Scheduling.Recurrence_Once, schedule.StartBoundary.ToString("f"));
   }

   private static string RecurrencePatternDaily(Logic.Scheduling.Schedule schedule)
   {
      // RecurEvery of 1 or less uses the plain daily template. A value such as 3 selects the
      // every-N template with 3 as its second argument.
      return schedule.RecurEvery is <= 1 ? string.Format(Resources.Properties.Scheduling.Recurrence_Daily, schedule.StartBoundary.ToString("g")) : string.Format(Resources.Properties.Scheduling.Recurrence_Daily_EveryN, schedule.StartBoundary.ToString("g"), schedule.RecurEvery);
   }

   private static string RecurrencePatternHotplug(Logic.Scheduling.Schedule schedule)
   {
      return Resources.Properties.Scheduling.Recurrence_Hotplug;
   }

   private static string RecurrencePatternHourly(Logic.Scheduling.Schedule schedule)
   {
      // An end boundary switches to the with-end templates, which take start and end times.
      // RecurEvery still picks between the plain and every-N forms.
      if (schedule.EndBoundary.HasValue)
      {
         var startTime = schedule.StartBoundary.ToString("g");
         var endTime = schedule.EndBoundary.Value.ToString("g");

         return schedule.RecurEvery is <= 1 ? string.Format(Resources.Properties.Scheduling.Recurrence_Hourly_WithEnd, startTime, endTime) : string.Format(Resources.Properties.Scheduling.Recurrence_Hourly_EveryN_WithEnd, startTime, endTime, schedule.RecurEvery);
      }

      return schedule.RecurEvery is <= 1 ? string.Format(Resources.Properties.Scheduling.Recurrence_Hourly, schedule.StartBoundary.ToString("g")) : string.Format(Resources.Properties.Scheduling.Recurrence_Hourly_EveryN, schedule.StartBoundary.ToString("g"), schedule.RecurEvery);
   }

   private static string RecurrencePatternContinuous(Logic.Scheduling.Schedule schedule)
   {
      // An interval of zero seconds gets its own immediate wording, with no interval text.
      if (schedule.ContinuousInterval == 0)
      {
         return Resources.Properties.Scheduling.Recurrence_Continuous_Immediate;
      }

      // ContinuousInterval is in seconds and is shown in the largest whole unit, truncated. For
      // example, 5400 s is 1.5 hours, which truncates to 1 and shows the one-hour text. 150 s is
      // 2.5 minutes, which becomes 2 minutes.
      var interval      = TimeSpan.FromSeconds(schedule.ContinuousInterval);
      var intervalValue = 0;

      if (interval.TotalHours >= 1)
      {
         intervalValue = (int) interval.TotalHours;
         return string.Format(Resources.Properties.Scheduling.Recurrence_Continuous_WithInterval, intervalValue > 1 ? string.Format(Resources.Properties.Scheduling.Interval_Hours, intervalValue) : Resources.Properties.Scheduling.Interval_OneHour);
      }

      if (interval.TotalMinutes >= 1)
      {
         intervalValue = (int) interval.TotalMinutes;
         return string.Format(Resources.Properties.Scheduling.Recurrence_Continuous_WithInterval, intervalValue > 1 ? string.Format(Resources.Properties.Scheduling.Interval_Minutes, intervalValue) : Resources.Properties.Scheduling.Interval_OneMinute);
      }

      // Under one minute, TotalSeconds is shown as it is. For example, 45 gives the seconds
      // template with 45.
      return string.Format(Resources.Properties.Scheduling.Recurrence_Continuous_WithInterval, string.Format(Resources.Properties.Scheduling.Interval_Seconds, interval.TotalSeconds));
   }

   private static string RecurrencePatternWeekly(Logic.Scheduling.Schedule schedule)
   {
      // A weekly schedule that fails validation is described by a fixed no-day text instead of a
      // weekday list.
      if (!schedule.ScheduleWeekly.IsValid)
      {
         return Resources.Properties.Scheduling.Recurrence_Weekly_NoDay;
      }

      // The list is in DayOfWeek order, Sunday = 0 to Saturday = 6, so a DayOfWeek-based index
      // selects the matching name.
      List<string> weekdays = [Resources.Properties.Scheduling.WeekDay_Sunday, Resources.Properties.Scheduling.WeekDay_Monday, Resources.Properties.Scheduling.WeekDay_Tuesday, Resources.Properties.Scheduling.WeekDay_Wednesday, Resources.Properties.Scheduling.WeekDay_Thursday, Resources.Properties.Scheduling.WeekDay_Friday, Resources.Properties.Scheduling.WeekDay_Saturday];

      var firstDayOfWeek  = (int) System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
      var selectedWeekday = string.Empty;

      // Lists days starting at the culture's first weekday and wrapping with modulo 7. For
      // example, with Monday (1) first, i = 0..6 visits 1, 2, 3, 4, 5, 6, 0, so Sunday comes last.
      for (var i = 0; i < 7; i++) //7 days of week
      {
         if (schedule.ScheduleWeekly.IsWeekDayScheduled((firstDayOfWeek + i) % 7))
         {
            selectedWeekday += weekdays[(firstDayOfWeek + i) % 7] + ", ";
         }
      }

      // Removes the trailing ", " left by the loop. If no day matched, the list is empty.
      selectedWeekday = selectedWeekday.TrimEnd(',', ' ');

      return schedule.RecurEvery is <= 1 ? string.Format(Resources.Properties.Scheduling.Recurrence_Weekly, selectedWeekday, schedule.StartBoundary.ToString("g")) : string.Format(Resources.Properties.Scheduling.Recurrence_Weekly_EveryN, selectedWeekday, schedule.StartBoundary.ToString("g"), schedule.RecurEvery);
   }

   private static string RecurrencePatternMonthly(Logic.Scheduling.Schedule schedule)
   {
      // Uses the start boundary's day of month together with its short time pattern.
      return string.Format(Resources.Properties.Scheduling.Recurrence_Monthly, schedule.StartBoundary.Day, schedule.StartBoundary.ToString("t"));
   }

   public static string DisplayLastRun(DateTime? lastRun)
   {
      // A missing date shows the never text. A null result from the pretty-date formatter becomes
      // an empty string.
      return !lastRun.HasValue ? Resources.Properties.Resources.DisplayLastRun_Never : MelsaRa.Shared.Lib.UI.Converter.DateTimeEx.GetPrettyDateNew(lastRun.Value) ?? string.Empty;
   }

   public static string DisplayLastRunFull(DateTime? lastRun)
   {
      return Resources.Properties.Resources.BackupSetControl_LastRun + " " + DisplayLastRun(lastRun);
   }

   public static string DisplayLastRunShort(DateTime? lastRun)
   {
      // Uses "-" for a missing date and the general short date/time pattern otherwise.
      return !lastRun.HasValue ? "-" : lastRun.Value.ToString("g") ?? "-";
   }

   public static string DisplayNextRun(Logic.Scheduling.Schedule? schedule)
   {
      // Only enabled tasks are described. Hotplug wins first, then a known next run time. A
      // planned schedule without a next time falls back to its capitalized recurrence text, and
      // everything else is not planned.
      if (schedule is { TaskEnabled: true })
      {
         if (schedule.IsHotplug)
         {
            return FirstCharUpperCase(RecurrencePatternHotplug(schedule));
         }

         if (schedule.NextScheduledRunTime.HasValue)
         {
            return schedule.NextScheduledRunTime.Value.ToString("f");
         }

         if (schedule.IsPlanned)
         {
            return FirstCharUpperCase(ReccurencePattern(schedule, false));
         }
      }

      return Resources.Properties.Scheduling.DisplayNextRun_NotPlanned;
   }

   public static string DisplayNextRunFull(Logic.Scheduling.Schedule? schedule)
   {
      return Resources.Properties.Resources.BackupSetControl_NextRun + " " + DisplayNextRun(schedule);
   }

   public static string DisplayNextRunOrWarning(Logic.Backup.BackupSet? backupSet, bool useCached = false)
   {
      // A null backup set or validity flag counts as valid. useCached reads the cached validity
      // and reason instead of the live ones.
      var isInvalid = useCached ? !(backupSet?.IsScheduleValidCached ?? true) : !(backupSet?.IsScheduleValid ?? true);

      if (backupSet?.Schedule is not null && backupSet.Schedule.TaskEnabled && isInvalid)
      {
         var invalidReason = useCached ? backupSet.ScheduleInvalidReasonCached : backupSet.ScheduleInvalidReason;

         // Invalid enabled schedules show their reason in place of a run time, or the
         // missing-backup-files text when the reason is null.
         return invalidReason ?? Resources.Properties.Scheduling.ScheduledTask_Invalid_MissingBackupFiles;
      }

      return DisplayNextRun(backupSet?.Schedule);
   }

   public static string DisplayRecurrencePatternFull(Logic.Scheduling.Schedule schedule, bool runImmediately, bool preview = false)
   {
      return Resources.Properties.Resources.SummaryBackupControl_NextRun + " " + ReccurencePattern(schedule, runImmediately, null, preview);
   }

   public static string DisplayRecurrencePatternShort(Logic.Backup.BackupSet backupSet)
   {
      // "-" replaces the not-planned label when there is nothing to describe.
      return ReccurencePattern(backupSet, "-");
   }

   public static string DisplayRecurrencePatternCreate(Logic.Backup.BackupSet? backupSet)
   {
      // Preview mode describes the recurrence even while the task is disabled. The save-only text
      // appears when there is no recurrence and the set does not run immediately.
      return ReccurencePattern(backupSet?.Schedule, backupSet?.RunImmediately ?? false, Resources.Properties.Scheduling.SaveOnly, true);
   }

   public static string FileType(Logic.Backup.BackupSet? backupSet)
   {
      // A null backup set, or any file type not listed, maps to the unknown text.
      return backupSet?.FileType switch
      {
         Logic.Backup.BackupFile.FileTypeEnum.Image      => Resources.Properties.Resources.BackupSetControl_FileType_Image,
         Logic.Backup.BackupFile.FileTypeEnum.FileBackup => Resources.Properties.Resources.BackupSetControl_FileType_FileBackup,
         Logic.Backup.BackupFile.FileTypeEnum.VHD        => Resources.Properties.Resources.BackupSetControl_FileType_VHD,
         Logic.Backup.BackupFile.FileTypeEnum.VHDX       => Resources.Properties.Resources.BackupSetControl_FileType_VHDX,
         _                                               => Resources.Properties.Resources.BackupSetControl_FileType_Unknown
      };
   }

   #endregion
}
