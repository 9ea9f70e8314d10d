namespace MelsaRa.DiskImage.EAL.Lib;

using System;

using static DiskImageEAL;

/// <summary>
/// Represents a disk image file system. 
/// Inherits from DiskImageFileSystem and implements the IDisposable interface.
/// </summary>
public class ImageFileSystem : DiskImageFileSystem, IDisposable
{
    /// <summary>
    /// Finalizer for ImageFileSystem.
    /// </summary>
    ~ImageFileSystem()
    {
        // Frees the native file system on collection when Dispose was not called.
        this.FreeFileSystem();
    }

    /// <summary>
    /// Releases the resources used by the ImageFileSystem.
    /// </summary>
    public virtual void Dispose()
    {
        this.FreeFileSystem();
        GC.SuppressFinalize(this);
    }

    
    /// <summary>
    /// Extracts a file from the image.
    /// </summary>
    /// <param name="objectId">
    /// Object id
    /// </param>
    /// <param name="destination">
    /// Destination path on the host machine.
    /// </param>
    /// <returns>
    /// Returns 0 if the file was successfully extracted, otherwise an error code.
    /// </returns>
    public override uint ExtractFile(long objectId, 
        string destination)
    {
        // Gives error code 6 without calling the native side when no file system handle is held,
        // for example after FreeFileSystem.
        if (fileSystem == nint.Zero) return 6u;

        return ExtractFileFromImage(fileSystem, objectId, destination);
    }
}
