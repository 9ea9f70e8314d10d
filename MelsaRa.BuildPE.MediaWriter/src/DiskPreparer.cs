using System.ComponentModel;
using System.Runtime.InteropServices;
using MelsaRa.BuildPE.MediaWriter.Models;
using MelsaRa.BuildPE.MediaWriter.Safety;
using MelsaRa.BuildPE.MediaWriter.Storage;
using Microsoft.Win32.SafeHandles;

namespace MelsaRa.BuildPE.MediaWriter;

/// <summary>
/// Erases the confirmed disk and leaves one formatted volume with a drive letter on it: diskpart does
/// the partitioning and the in-box format, <see cref="Fat32Formatter"/> formats FAT32 beyond 32 GiB.
/// </summary>
internal sealed class DiskPreparer
{
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;

    public PreparedVolume Prepare(TargetDisk target, UsbWriteOptions options, CancellationToken ct)
    {
        var scope = StorageWmi.Connect();

        // The disk is read again: it must still be the very disk that was confirmed and admitted.
        DiskFacts now = StorageWmi.ReadAllDisks(scope, d => d.Number == target.Facts.Number).SingleOrDefault()
            ?? throw new TargetRefusedException($"{target.Describe()} is no longer attached.");
        if (TargetDisk.CodeFor(now) != target.ConfirmationCode)
            throw new TargetRefusedException($"Disk {now.Number} is no longer {target.Describe()}.");
        if (target.Policy.Reject(now) is { } reason)
            throw new TargetRefusedException($"{target.Describe()} is refused: {reason}.");
        ct.ThrowIfCancellationRequested();

        ulong partitionBytes = Math.Min(options.MaxPartitionSizeBytes ?? ulong.MaxValue, now.SizeBytes - (1UL << 20));
        bool managed = Fat32Layout.NeedsManagedFormatter(options.FileSystem, partitionBytes);

        var script = new List<string>
        {
            $"select disk {now.Number}",
            "clean",
            options.PartitionScheme == PartitionScheme.Gpt ? "convert gpt" : "convert mbr",
            "create partition primary" + (options.MaxPartitionSizeBytes is { } cap ? $" size={cap >> 20}" : ""),
        };
        if (options.PartitionScheme == PartitionScheme.Mbr && options.NeedsBiosBootCode)
            script.Add("active");
        if (!managed)
            script.Add($"format fs={(options.FileSystem == TargetFileSystem.Ntfs ? "ntfs" : "fat32")} quick label=\"{options.VolumeLabel}\"");
        script.Add("assign");
        RunDiskpart(script);

        var (extent, letter) = StorageWmi.ReadPartitions(scope, now.Number)
            .Where(p => p.DriveLetter != '\0')
            .OrderByDescending(p => p.Extent.Length)
            .FirstOrDefault();
        if (letter == '\0')
            throw new IOException($"diskpart left no lettered partition on disk {now.Number}.");

        Fat32Layout? layout = null;
        if (managed)
        {
            layout = Fat32Layout.Compute(extent.Length, now.BytesPerSector, extent.Offset);
            FormatFat32(letter, layout, options.VolumeLabel, ct);
        }

        return new PreparedVolume(letter, letter + ":\\", options.FileSystem, now)
        {
            ManagedFat32 = managed,
            Fat32 = layout,
        };
    }

    private static void RunDiskpart(IEnumerable<string> script)
    {
        string file = Path.Combine(Path.GetTempPath(), "buildpe-diskpart-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        File.WriteAllLines(file, script);
        try
        {
            HostTool.Run(Path.Combine(Environment.SystemDirectory, "diskpart.exe"), $"/s \"{file}\"");
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>Formats the raw volume through its handle, locked, then dismounts it so Windows mounts the FAT32.</summary>
    private static void FormatFat32(char letter, Fat32Layout layout, string label, CancellationToken ct)
    {
        using SafeFileHandle handle = CreateFileW($@"\\.\{letter}:", 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open volume {letter}:");
        if (!DeviceIoControl(handle, FsctlLockVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot lock volume {letter}:");

        using (var stream = new FileStream(handle, FileAccess.ReadWrite, 0))
        {
            Fat32Formatter.Format(new StreamBlockTarget(stream), layout, label, Fat32Formatter.NewVolumeId(), DateTime.Now, ct);
            DeviceIoControl(handle, FsctlDismountVolume, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer,
        int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);
}
