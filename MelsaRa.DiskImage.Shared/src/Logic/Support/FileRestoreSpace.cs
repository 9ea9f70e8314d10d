using System.Linq;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;

namespace MelsaRa.DiskImage.Shared.Logic.Support;

/// <summary>
/// The space a restore run of selected entries will need, for the free-space check before a
/// copy starts: the current selection is read first, since the checked amount has to match
/// what will actually be written.
/// </summary>
public static class FileRestoreSpace
{
	/// <summary>
	/// Total length of the selected files below <paramref name="root"/> (0 when there is no
	/// selection).
	/// </summary>
	public static ulong RequiredBytes(BackupFileObject? root)
	{
		if (root is null)
		{
			return 0;
		}

		// A selection with only folders, or no files, sums to 0.
		var length = root.AllSelectedChildren.Where(p => p.IsFile).Sum(p => p.Length);
		// The sum is signed; a total of zero or below maps to 0 so the cast to ulong cannot wrap.
		return length > 0 ? (ulong)length : 0UL;
	}
}
