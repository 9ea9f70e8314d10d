using System;

namespace MelsaRa.Shared.FileSystem.DiskImage
{
    /// <summary>
    /// Converts a file time reported by the disk engine, which holds the local time of the file
    /// packed as if it were UTC, to a true instant.
    /// </summary>
    /// <remarks>
    /// Subtracting the local UTC offset from the value read "as UTC" yields the true UTC instant.
    /// </remarks>
    public static class EngineFileTime
    {
        /// <summary>
        /// Converts an engine file time to local time. The stored value is treated as local time at
        /// the given UTC offset; when omitted, the current local offset is used.
        /// Returns DateTime.MinValue when the value is unset or out of range.
        /// </summary>
        public static DateTime ToLocalTime(long engineFileTime, TimeSpan? utcOffsetNow = null)
        {
            DateTime? utc = ToUtc(engineFileTime, utcOffsetNow);
            return utc == null ? DateTime.MinValue : utc.Value.ToLocalTime();
        }

        /// <summary>
        /// The UTC equivalent of an engine file time. Null when the value is negative or out of range.
        /// </summary>
        public static DateTime? ToUtc(long engineFileTime, TimeSpan? utcOffsetNow = null)
        {
            // Negative values count as unset and map to null, which ToLocalTime turns into
            // MinValue.
            if (engineFileTime < 0)
                return null;

            try
            {
                // The value as found; not yet UTC.
                DateTime asFound = DateTime.FromFileTimeUtc(engineFileTime);

                // The given offset, or the current local UTC offset.
                TimeSpan offset = utcOffsetNow ?? System.TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

                // For example, at UTC+2 an engine time of 12:00 becomes 10:00 UTC. The offset in
                // effect now is used, not the one at the file's date.
                return DateTime.SpecifyKind(asFound - offset, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
