/*
 * Stores one weekday's optional backup strategy for XML, and exposes it as an integer index where
 * 0 means no strategy.
 */
using System.Xml.Serialization;

using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    public class ScheduleWeekDayBackupStrategy
    {
        public int WeekDay { get; set; }

        public BackupStrategy? BackupStrategy { get; set; }

        /// <summary>
        /// XmlIgnore keeps the index out of the XML, so only BackupStrategy is stored.
        /// </summary>
        [XmlIgnore]
        public int BackupStrategyIndex
        {
            get
            {
                if (BackupStrategy == Backup.BackupStrategy.Full)
                {
                    return 1;
                }

                return BackupStrategy == Backup.BackupStrategy.Incremental ? 2 : BackupStrategy == Backup.BackupStrategy.Differential ? 3 : 0;
            }
            // Subtracts one from indexes 1 to 3 to get the enum value; any other value, including
            // 0, clears the strategy to null.
            set => BackupStrategy = value is > 0 and <= 3 ? (BackupStrategy)(value - 1) : null;
        }
    }
}
