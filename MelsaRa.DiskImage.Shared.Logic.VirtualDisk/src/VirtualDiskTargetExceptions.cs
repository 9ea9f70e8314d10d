namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

/// <summary>The target volume of a new virtual disk has, or had, too little free space.</summary>
public sealed class VirtualDiskTargetFullException : IOException
{
    public VirtualDiskTargetFullException(string targetFolder, bool beforeCopy, ulong freeBytes, ulong requiredBytes, Exception innerException = null)
        : base(beforeCopy
                ? $"'{targetFolder}' has {freeBytes} bytes free, the virtual disk needs {requiredBytes} bytes."
                : $"'{targetFolder}' ran out of space while the virtual disk was written.",
               innerException)
    {
        TargetFolder = targetFolder;
        BeforeCopy = beforeCopy;
        FreeBytes = freeBytes;
        RequiredBytes = requiredBytes;
        // HRESULT_FROM_WIN32(ERROR_DISK_FULL)
        HResult = unchecked((int)0x80070070);
    }

    /// <summary>Folder the virtual disk was to be written to.</summary>
    public string TargetFolder { get; }

    /// <summary>True when the copy was refused up front; false when the target filled up during it.</summary>
    public bool BeforeCopy { get; }

    /// <summary>Free bytes on the target volume when the check was made.</summary>
    public ulong FreeBytes { get; }

    /// <summary>Bytes the virtual disk needs.</summary>
    public ulong RequiredBytes { get; }
}

/// <summary>The new virtual disk would be written to the very disk that is being imaged.</summary>
public sealed class VirtualDiskTargetOnSourceDiskException : IOException
{
    public VirtualDiskTargetOnSourceDiskException(string targetPath, int sourceDriveNumber)
        : base($"'{targetPath}' lies on PhysicalDrive{sourceDriveNumber}, the disk being imaged.")
    {
        TargetPath = targetPath;
    }

    /// <summary>The refused target file.</summary>
    public string TargetPath { get; }
}
