using System.Collections.Concurrent;

using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Partitions;

/// <summary>
/// Decides whether a volume holds nothing but backup images — a destination drive kept with
/// its backups in it — answered per volume.
///
/// <para>
/// Only <c>.omg</c> and <c>.obk</c> files count, and Windows' own bookkeeping at the root
/// (hidden and system, e.g. <c>System Volume Information</c>) is ignored. Every folder's
/// subtree is considered, up to <see cref="MaxDepth"/> levels. Links (reparse points) make
/// the volume count as holding data.
/// </para>
/// <para>
/// The probe re-enumerates a volume's tree (up to <see cref="MaxEntries"/> entries), so
/// callers that must not block use <see cref="LastKnown"/>, which answers from a verdict
/// cached per volume and refreshes stale ones off the calling thread.
/// </para>
/// </summary>
public static class BackupOnlyVolumeProbe
{
	/// <summary>
	/// Shared across the whole tree, not per folder: a volume with more than 2,000 entries counts
	/// as holding data.
	/// </summary>
	internal const int MaxEntries = 2_000;
	internal const int MaxDepth = 6;

	private static readonly TimeSpan RefreshAfter = TimeSpan.FromMinutes(1);
	/// <summary>
	/// Nothing is skipped and inaccessible entries throw, so an unreadable folder makes the whole
	/// volume count as holding data.
	/// </summary>
	private static readonly EnumerationOptions Options = new()
	{
		IgnoreInaccessible = false,
		AttributesToSkip = FileAttributes.None,
		RecurseSubdirectories = false,
		ReturnSpecialDirectories = false,
	};

	private static readonly ConcurrentDictionary<string, (bool BackupOnly, DateTime Verified)> Verdicts =
		new(StringComparer.OrdinalIgnoreCase);
	private static readonly ConcurrentDictionary<string, byte> Refreshing = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Probes <paramref name="volume"/> now and caches the verdict. Performs I/O over the
	/// volume's tree, so it must run off the GUI thread unless the caller can block for
	/// that long. A volume that cannot be enumerated counts as holding data.
	/// </summary>
	public static bool Probe(string volume)
	{
		var root = RootOf(volume);
		var backupOnly = HoldsOnlyBackups(root);
		// The cache key is the normalized root, so "d:" and "D:\" share one verdict.
		Verdicts[root] = (backupOnly, DateTime.UtcNow);
		return backupOnly;
	}

	/// <summary>
	/// The cached verdict for <paramref name="volume"/> — <c>false</c> until a probe has
	/// answered, and a stale value is returned while a refresh is queued on a pool thread.
	/// Never blocks on I/O.
	/// </summary>
	public static bool LastKnown(string volume)
	{
		var root = RootOf(volume);
		var known = Verdicts.TryGetValue(root, out var cached);
		if (!known || DateTime.UtcNow - cached.Verified > RefreshAfter)
			RefreshInBackground(root);
		// An unknown volume answers false now and true only after a background probe has cached a
		// backup-only verdict.
		return known && cached.BackupOnly;
	}

	internal static bool HoldsOnlyBackups(string root)
	{
		try
		{
			var budget = MaxEntries;
			var result = FolderHoldsOnlyBackups(new DirectoryInfo(root), depth: 0, ref budget);
			Internals.Log?.Debug($"BackupOnlyVolumeProbe: '{root}' holds only backups: {result}");
			return result;
		}
		catch (Exception ex)
		{
			Internals.Log?.Debug($"BackupOnlyVolumeProbe: '{root}' could not be checked, so it counts as holding data ({ex.Message})");
			return false;
		}
	}

	private static bool FolderHoldsOnlyBackups(DirectoryInfo folder, int depth, ref int budget)
	{
		foreach (var entry in folder.EnumerateFileSystemInfos("*", Options))
		{
			// The bookkeeping exemption applies only at the root and does not use up the entry
			// budget.
			if (depth == 0 && IsWindowsBookkeeping(entry))
				continue;

			// A link is never followed, since its target could be anything, including another
			// volume.
			if (--budget < 0 || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
				return false;

			if (entry is DirectoryInfo subfolder)
			{
				// A folder deeper than MaxDepth counts as data even if it only holds backups.
				if (depth < MaxDepth && FolderHoldsOnlyBackups(subfolder, depth + 1, ref budget))
					continue;

				return false;
			}

			if (!IsBackupFile(entry.Name))
				return false;
		}

		return true;
	}

	/// <summary>
	/// Hidden and system together, the combination Windows reserves for its own volume
	/// bookkeeping; a user's hidden folder is hidden alone and is not exempt.
	/// </summary>
	private static bool IsWindowsBookkeeping(FileSystemInfo entry) =>
		(entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System);

	internal static bool IsBackupFile(string name)
	{
		var extension = Path.GetExtension(name);
		return extension.Equals(".omg", StringComparison.OrdinalIgnoreCase)
			|| extension.Equals(".obk", StringComparison.OrdinalIgnoreCase);
	}

	private static void RefreshInBackground(string root)
	{
		// At most one refresh per root at a time; concurrent LastKnown calls reuse the pending
		// one.
		if (!Refreshing.TryAdd(root, 0))
			return;

		_ = Task.Run(() =>
		{
			try
			{
				Probe(root);
			}
			finally
			{
				// Removed in finally so a probe that throws does not block future refreshes for
				// that root.
				_ = Refreshing.TryRemove(root, out _);
			}
		});
	}

	private static string RootOf(string volume)
	{
		var trimmed = volume.Trim();
		// Any "x:" form becomes "X:\"; other paths, such as UNC shares, are used as given.
		return trimmed.Length >= 2 && trimmed[1] == ':' && char.IsLetter(trimmed[0])
			? char.ToUpperInvariant(trimmed[0]) + @":\"
			: trimmed;
	}
}
