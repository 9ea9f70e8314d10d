namespace MelsaRa.DiskImage.Shared.Support
{
    /// <summary>The user cancelled while files were read.</summary>
    public class UserCanceledException : Exception
    {
        public UserCanceledException() : base("Cancelled by the user") { }
    }

    /// <summary>A backup source that is neither a readable file nor a folder.</summary>
    public class InvalidSourceException : Exception
    {
        public InvalidSourceException(string sourcePath) : base("Invalid backup source: " + sourcePath)
        {
            SourcePath = sourcePath;
        }

        public string SourcePath { get; }
    }

    /// <summary>The role of a volume an operation needs exclusively.</summary>
    public enum DiskVolumeLockRole { Source, Target }

    /// <summary>A volume an operation needs could not be locked because it is in use.</summary>
    public class VolumeInUseException : IOException
    {
        public VolumeInUseException(string displayName, DiskVolumeLockRole role, Exception inner = null)
            : base($"The {role.ToString().ToLowerInvariant()} volume {displayName} is in use", inner)
        {
            DisplayName = displayName;
            Role = role;
        }

        public string DisplayName { get; }
        public DiskVolumeLockRole Role { get; }
    }

    /// <summary>The folder of a virtual disk has too little space, found before the copy or while it ran.</summary>
    public class VirtualDiskTargetFullException : IOException
    {
        public VirtualDiskTargetFullException(string targetFolder, bool beforeCopy, ulong freeBytes = 0, ulong requiredBytes = 0, Exception inner = null)
            : base("Not enough space for the virtual disk in " + targetFolder, inner)
        {
            TargetFolder = targetFolder;
            BeforeCopy = beforeCopy;
            FreeBytes = freeBytes;
            RequiredBytes = requiredBytes;
        }

        public string TargetFolder { get; }
        public bool BeforeCopy { get; }
        public ulong FreeBytes { get; }
        public ulong RequiredBytes { get; }
    }

    /// <summary>A virtual disk is to be written onto the disk it is made of.</summary>
    public class VirtualDiskTargetOnSourceDiskException : IOException
    {
        public VirtualDiskTargetOnSourceDiskException(string targetPath)
            : base("The virtual disk target lies on the source disk: " + targetPath)
        {
            TargetPath = targetPath;
        }

        public string TargetPath { get; }
    }
}
