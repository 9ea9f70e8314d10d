namespace MelsaRa.BuildPE.MediaWriter.Safety;

/// <summary>
/// The drive-safety policy for deployment media: a USB disk that holds no running system.
/// </summary>
internal sealed class RemovableMediaPolicy : IDiskTargetPolicy
{
    private readonly bool includeUsbHardDisks;

    private RemovableMediaPolicy(bool includeUsbHardDisks) => this.includeUsbHardDisks = includeUsbHardDisks;

    /// <summary>The policy; USB hard disks are admitted only when asked for.</summary>
    public static IDiskTargetPolicy For(bool includeUsbHardDisks) => new RemovableMediaPolicy(includeUsbHardDisks);

    public string Name => includeUsbHardDisks ? "usb-disks" : "removable-usb";

    public string? Reject(DiskFacts disk) =>
        SystemRules.Reject(disk)
        ?? (disk.BusType != DiskFacts.BusUsb ? "it is not on the USB bus"
        : !includeUsbHardDisks && disk.RemovableMedia != true ? "it is a USB hard disk (show all drives to include it)"
        : null);
}

/// <summary>
/// Admits only the disk a given virtual-disk file is attached as.
/// </summary>
internal sealed class VirtualDiskFilePolicy(string vhdPath) : IDiskTargetPolicy
{
    private readonly string fullPath = Path.GetFullPath(vhdPath);

    public string Name => "virtual-disk-file";

    public string? Reject(DiskFacts disk) =>
        SystemRules.Reject(disk)
        ?? (disk.BusType != DiskFacts.BusFileBackedVirtual
            || !string.Equals(disk.Location, fullPath, StringComparison.OrdinalIgnoreCase)
            ? $"it is not backed by '{fullPath}'"
            : null);
}

/// <summary>
/// Refusals every policy shares.
/// </summary>
internal static class SystemRules
{
    internal static string? Reject(DiskFacts disk) =>
        disk.IsSystem || disk.IsBoot ? "it holds the running system"
        : disk.IsOffline ? "it is offline"
        : disk.IsReadOnly ? "it is read-only"
        : disk.SizeBytes == 0 ? "it holds no medium"
        : null;
}
