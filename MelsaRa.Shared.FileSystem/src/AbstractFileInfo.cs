/*
 * Gives a file's length, read from disk for real files and taken from the object's own Size for
 * virtual ones.
 */
using System.IO;
using MelsaRa.Shared.Lib.Base.FileEx;

namespace MelsaRa.Shared.FileSystem
{
    public class AbstractFileInfo
    {
        public long Length { get; }

        public AbstractFileInfo(AbstractFile file)
        {
            if (!file.IsVirtual)
            {
                try
                {
                    var fi = new FileInfo(FileOps.PrependMaxPathPrefix(file.FullPath));
                    Length = fi.Length;
                }
                catch
                {
                    Length = 0;
                }
            }
            else
            {
                Length = file.Size;
            }
        }
    }
}
