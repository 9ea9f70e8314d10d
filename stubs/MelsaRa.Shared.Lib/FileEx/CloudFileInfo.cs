// Stand-in for the maker's MelsaRa.Shared.Lib (not available): cloud placeholder state of a file (OneDrive and the like).
using System.IO;

namespace MelsaRa.Shared.Lib.Base.FileEx
{
    public class CloudFileInfo
    {
        private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

        private readonly FileSystemInfo _info;

        public CloudFileInfo(FileSystemInfo info)
        {
            _info = info;
        }

        /// <summary>The file's content is only in the cloud; reading it would download it.</summary>
        public bool IsAvailableOnlineOnly
        {
            get
            {
                FileAttributes attributes = _info.Attributes;
                return (attributes & (RecallOnOpen | RecallOnDataAccess | FileAttributes.Offline)) != 0;
            }
        }
    }
}
