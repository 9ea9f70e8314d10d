namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    /// <summary>
    /// Weekly schedule data for storing per-day backup strategies.
    /// </summary>
	[Serializable]
	public class ScheduleWeekly
    {
        /// <summary>
        /// Gets or sets the backup strategy for Monday.
        /// </summary>
        public ScheduledBackupStrategy? Monday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Tuesday.
        /// </summary>
        public ScheduledBackupStrategy? Tuesday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Wednesday.
        /// </summary>
        public ScheduledBackupStrategy? Wednesday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Thursday.
        /// </summary>
        public ScheduledBackupStrategy? Thursday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Friday.
        /// </summary>
        public ScheduledBackupStrategy? Friday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Saturday.
        /// </summary>
        public ScheduledBackupStrategy? Saturday { get; set; }

        /// <summary>
        /// Gets or sets the backup strategy for Sunday.
        /// </summary>
        public ScheduledBackupStrategy? Sunday { get; set; }

        /// <summary>
        /// Gets a value indicating whether at least one day has a backup strategy.
        /// </summary>
        public bool IsValid => Monday.HasValue || Tuesday.HasValue || Wednesday.HasValue ||
                               Thursday.HasValue || Friday.HasValue || Saturday.HasValue || Sunday.HasValue;

        /// <summary>
        /// Determines whether a weekday is scheduled.
        /// </summary>
        /// <param name="dayIndex">The zero-based day index: <c>0</c> = Sunday through <c>6</c> = Saturday.</param>
        /// <returns><c>true</c> when the selected day has a strategy; otherwise, <c>false</c>.</returns>
        public bool IsWeekDayScheduled(int dayIndex) => dayIndex switch
        {
            0 => Sunday.HasValue,
            1 => Monday.HasValue,
            2 => Tuesday.HasValue,
            3 => Wednesday.HasValue,
            4 => Thursday.HasValue,
            5 => Friday.HasValue,
            6 => Saturday.HasValue,
            _ => false
        };

        /// <summary>
        /// Gets the backup strategy assigned to a day.
        /// </summary>
        /// <param name="day">The zero-based day index: <c>0</c> = Sunday through <c>6</c> = Saturday.</param>
        /// <returns>The day's strategy, or <c>null</c> when the day is not scheduled.</returns>
        public ScheduledBackupStrategy? GetStrategyForDay(int day) => day switch
        {
            0 => Sunday,
            1 => Monday,
            2 => Tuesday,
            3 => Wednesday,
            4 => Thursday,
            5 => Friday,
            6 => Saturday,
            _ => null
        };
    }
}
