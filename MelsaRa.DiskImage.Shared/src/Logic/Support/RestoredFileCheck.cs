using System.IO;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Checking a restored file once its stream is closed - the same checks for every restore target.
///
/// A problem found here is only reported.
/// </summary>
public static class RestoredFileCheck
{
	/// <summary>Most file names listed in a combined diagnostic.</summary>
	public const int MaxListedFiles = 5;

	/// <summary>
	/// Whether a restored file is really there and as long as the backup says it should be; the
	/// file is looked at again from the disc. Returns null when it is, otherwise what differs.
	/// </summary>
	public static string? Verify(string targetDirectory, string fileName, long expectedSize,
		Func<string, long?>? fileLength = null)
	{
		// The file-length function can be replaced, for example to check without touching the
		// disk.
		fileLength ??= ReadLength;
		var path = Path.Combine(targetDirectory, fileName);

		long? actual;
		try
		{
			actual = fileLength(path);
		}
		catch (Exception ex)
		{
			return $"'{path}' could not be checked: {ex.Message}";
		}

		// A null length means the file does not exist.
		if (actual is null)
		{
			return $"'{path}' is missing after the restore";
		}

		if (actual.Value != expectedSize)
		{
			return $"'{path}' has {actual.Value} bytes, the backup lists {expectedSize}";
		}

		return null;
	}

	/// <summary>
	/// Names as a comma-separated list, at most <see cref="MaxListedFiles"/>, followed by the
	/// number of names left out: combined diagnostics must stay readable even for a run with
	/// hundreds of suspect files.
	/// </summary>
	public static string DescribeList(IReadOnlyList<string> files)
	{
		var shown = string.Join(", ", files.Take(MaxListedFiles));
		// For example 8 names show the first 5 followed by "(+3)"; 5 or fewer show all with no
		// suffix.
		var rest = files.Count - MaxListedFiles;
		return rest > 0 ? $"{shown} (+{rest})" : shown;
	}

	private static long? ReadLength(string path)
	{
		var info = new FileInfo(path);
		return info.Exists ? info.Length : null;
	}
}
