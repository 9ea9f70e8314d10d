using System.IO;
using MelsaRa.Shared.FileSystem;
using FileOps = MelsaRa.Shared.Lib.Base.FileEx.FileOps;
using BackupFileNaming = MelsaRa.DiskImage.Contracts.Naming.BackupFileNaming;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// Where an archive entry ends up below a restore target.
/// </summary>
public static class RestoreTargetPath
{
	/// <summary>
	/// Combines <paramref name="target"/> with an entry's path, dropping a long-path prefix, a
	/// drive letter and leading separators from the entry. Returns false when the target is empty
	/// or invalid, or when the result would lie outside the target.
	/// </summary>
	public static bool TryCombine(string target, string entryPath, out string combined)
	{
		combined = string.Empty;
		if (string.IsNullOrWhiteSpace(target))
		{
			return false;
		}

		string root;
		try
		{
			root = Path.GetFullPath(target);
		}
		catch (Exception)
		{
			return false;
		}

		// Exactly one trailing separator, so "C:\Data" cannot match a sibling such as "C:\Data2"
		// in the prefix test.
		root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

		var relative = (entryPath ?? string.Empty).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
		// A "\\?\" prefix would make the combined path absolute and escape the target.
		if (relative.StartsWith(@"\\?\", StringComparison.Ordinal))
		{
			relative = relative.Substring(4);
		}

		// A drive letter is stripped so "D:\x" ends up as "x" below the target instead of
		// replacing it.
		if (relative.Length >= 2 && relative[1] == ':' && char.IsLetter(relative[0]))
		{
			relative = relative.Substring(2);
		}

		// Leading separators would make Path.Combine discard the root.
		relative = relative.TrimStart(Path.DirectorySeparatorChar);

		string full;
		try
		{
			// GetFullPath resolves ".." segments, so an escape attempt shows up in the prefix test
			// below.
			full = Path.GetFullPath(Path.Combine(root, relative));
		}
		catch (Exception)
		{
			return false;
		}

		// The second test accepts an entry that resolves to the target itself, which lacks the
		// trailing separator.
		var inside = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
			string.Equals(full + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase);
		if (!inside)
		{
			return false;
		}

		combined = full;
		return true;
	}

	/// <summary>
	/// The directory an entry is restored to. Below a disk image container, the container's name
	/// is used without its extension, and a first folder name that is not a valid file name is
	/// sanitized.
	/// </summary>
	public static string? EntryDirectory(AbstractObject entry)
	{
		var directory = entry.IsFolder ? entry.FullPath : FileOps.GetDirectoryName(entry.FullPath);

		AbstractObject container = entry;
		// Walks up to the top entry below the root or sub-root.
		while (container.Parent is not null && !container.Parent.IsSubRoot && !container.Parent.IsRoot)
		{
			container = container.Parent;
		}

		// The directory is returned unchanged unless it lies inside a disk image container, that
		// is starts with the container name followed by a separator or nothing.
		if (directory == null || !container.IsDiskImageContainer || string.IsNullOrEmpty(container.Name) ||
			!directory.StartsWith(container.Name, StringComparison.OrdinalIgnoreCase) ||
			(directory.Length > container.Name.Length && directory[container.Name.Length] != Path.DirectorySeparatorChar))
		{
			return directory;
		}

		// For example a container "Disk.vhdx" with directory "Disk.vhdx\C:\Users" gives "Disk"
		// plus the sanitized rest.
		var containerName = Path.GetFileNameWithoutExtension(container.Name);
		return (string.IsNullOrEmpty(containerName) ? container.Name : containerName) +
			VolumeSafe(directory.Substring(container.Name.Length));
	}

	private static string VolumeSafe(string rest)
	{
		if (rest.Length < 2 || rest[0] != Path.DirectorySeparatorChar)
		{
			return rest;
		}

		var end = rest.IndexOf(Path.DirectorySeparatorChar, 1);
		var first = end < 0 ? rest.Substring(1) : rest.Substring(1, end - 1);
		// Only the first folder under the container is checked and sanitized; deeper parts are
		// kept as they are.
		if (first.Length == 0 || BackupFileNaming.IsValidFileName(first))
		{
			return rest;
		}

		return Path.DirectorySeparatorChar + BackupFileNaming.Sanitize(first) + (end < 0 ? string.Empty : rest.Substring(end));
	}
}
