/*
 * Node of a named file tree carrying its filesystem entry.
 */
namespace MelsaRa.DiskImage.EAL.Lib;

public class FileTree : TreeNode<FileTree>
{
	public string Name { get; set; } = string.Empty;
	public DiskImageEAL.FILESYSTEM_ENTRY Entry { get; set; }
}
