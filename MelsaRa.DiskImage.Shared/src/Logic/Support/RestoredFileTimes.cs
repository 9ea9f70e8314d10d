using System.IO;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// The dates a restored file gets: the access time is set to now, then the creation and
/// last write times are taken from the backup.
/// </summary>
public static class RestoredFileTimes
{
	/// <summary>
	/// Sets the dates on a finished file: access time first (now), then create and write times
	/// from the backup. MinValue times are skipped.
	/// </summary>
	/// <returns>Null when the dates are set, otherwise what went wrong (the backup data is fine).</returns>
	public static string? Apply(string filePath, DateTime creationTime, DateTime lastWriteTime)
	{
		try
		{
			// Checked up front so a missing file gets its own message rather than an exception
			// text.
			if (!File.Exists(filePath))
			{
				return $"'{filePath}' is missing, its dates were not set";
			}

			// The access time is set first; setting it after the write time would not change that,
			// but this order is what the type promises.
			File.SetLastAccessTimeUtc(filePath, DateTime.UtcNow);

			// MinValue marks a date the backup does not hold, and the file keeps the time the
			// system gave it.
			if (creationTime != DateTime.MinValue)
			{
				// Local or unspecified kinds are converted to UTC before they are set.
				File.SetCreationTimeUtc(filePath, creationTime.ToUniversalTime());
			}

			if (lastWriteTime != DateTime.MinValue)
			{
				File.SetLastWriteTimeUtc(filePath, lastWriteTime.ToUniversalTime());
			}

			return null;
		}
		catch (Exception ex)
		{
			return $"the dates of '{filePath}' could not be set: {ex.Message}";
		}
	}
}
