/*
 * Wraps one native image parameter handle and forwards each getter and setter to a DiskImageEAL
 * call on that handle. Instances come only from the two factory methods, which return null when
 * the native create call yields a zero handle. Setters return the native result flag, and drive,
 * volume, region and linkage objects are passed by their underlying handles. Dispose or the
 * finalizer releases the handle at most once.
 */
namespace MelsaRa.DiskImage.EAL.Lib;

using System;

using static DiskImageEAL;
using nint = System.IntPtr;

public sealed class ImageParameter : IDisposable
{
    internal nint parameterObject = nint.Zero;
    /// <summary>
    /// Private, so every instance goes through Create or CreateForImage and starts with a nonzero
    /// handle.
    /// </summary>
    private ImageParameter(nint parameterObject)
    {
        this.parameterObject = parameterObject;
    }

    public static ImageParameter Create(ImageTypes imageType)
    {
        var obj = CreateImageParameterObject(imageInterface, (ushort)imageType);
        // A zero handle means native creation failed, so callers must check for null.
        return obj != nint.Zero ? new ImageParameter(obj) : null;
    }
    public static ImageParameter CreateForImage(string imageName,DeviceTypes deviceType = DeviceTypes.NativeFilesystemDevice)
    {
        var obj = CreateImageParameterObjectForImage(imageInterface, (ushort)deviceType, imageName);
        return obj != nint.Zero ? new ImageParameter(obj) : null;
    }
    /// <summary>
    /// Becomes false after Dispose, because Release zeroes the handle.
    /// </summary>
    public bool IsValid => parameterObject != nint.Zero;
    public ImageTypes GetIdentifier()
    {
        return (ImageTypes)GetImageParameterIdentifier(parameterObject);
    }
    public void SetFlags(ProcessingParameterFlag flags)
    {
        SetImageParameterFlags(parameterObject, (uint)flags);
    }
    public void ClearFlags()
    {
        ClearImageParameterFlags(parameterObject);
    }
    public ProcessingParameterFlag GetFlags()
    {
        return (ProcessingParameterFlag)GetImageParameterFlags(parameterObject);
    }
    public bool SetImageObjects(DriveList drives = null, VolumeList volumes = null, RegionList regions = null)
    {
        // Omitted lists are sent as zero handles, so any subset of drives, volumes and regions can
        // be set in one call.
        return SetImageParameterObjects(parameterObject, 
            drives!=null?drives.diskImageObject:nint.Zero, 
            volumes != null ? volumes.diskImageObject : nint.Zero, 
            regions != null ? regions.diskImageObject : nint.Zero);
    }
    public bool SetTargetSourceLinkage(TargetSourceLinkageList linkages)
    {
        return SetImageParameterTargetSourceLinkage(parameterObject, linkages.targetSourceLinkageList);
    }
    public bool SetTargetFormat(ImageFormat targetFormat)
    {
        return SetImageParameterTargetFormat(parameterObject, (uint)targetFormat);
    }
    public ImageFormat GetTargetFormat()
    {
        return (ImageFormat)GetImageParameterTargetFormat(parameterObject);
    }
    public bool SetTargetType(uint targetType)
    {
        return SetImageParameterTargetType(parameterObject, targetType);
    }
    public bool SetConvertInformation(string sourceImageName, string sourcePassword=null,DeviceTypes sourceDeviceType = DeviceTypes.NativeFilesystemDevice)
    {
        return SetImageParameterConvertInformation(parameterObject, (ushort)sourceDeviceType, sourceImageName, sourcePassword);
    }
    public bool SetDriveToMount(ImageDrive imageDrive)
    {
        return SetImageParameterDriveToMount(parameterObject, imageDrive.diskImageObject);
    }
    public bool SetVolumeToMount(ImageVolume imageVolume,char driveLetter = '\0')
    {
        return SetImageParameterVolumeToMount(parameterObject, imageVolume.diskImageObject,driveLetter);
    }
    public bool SetDriveLetter(ImageVolume imageVolume, char driveLetter)
    {
        return SetImageParameterDriveLetter(parameterObject, imageVolume.diskImageObject, driveLetter);
    }
    public bool ClearLists(ImageParameterList what)
    {
        return ClearImageParameterLists(parameterObject, (ushort)what);
    }
    public void Dispose()
    {
        Release();
        // The handle is already released here, so the finalizer's second Release is skipped.
        GC.SuppressFinalize(this);
    }
    ~ImageParameter() { Release(); }

    private void Release()
    {
        if (parameterObject == nint.Zero) return;
        var h = parameterObject;
        // Zeroing the field before the destroy call means a later Dispose or finalizer returns
        // early instead of destroying the handle twice.
        parameterObject = nint.Zero;
        // Exceptions from the native destroy call are swallowed, so neither Dispose nor the
        // finalizer throws.
        try { DestroyImageParameterObject(imageInterface, h); } catch { }
    }
}
