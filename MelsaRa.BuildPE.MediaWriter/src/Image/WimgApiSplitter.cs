using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MelsaRa.BuildPE.MediaWriter.Image;

/// <summary>
/// Splits a WIM with the installed wimgapi.dll (WIMSplitFile).
/// </summary>
public sealed class WimgApiSplitter : IWimSplitter
{
    private const uint WimGenericRead = 0x80000000;
    private const uint WimOpenExisting = 3;

    /// <inheritdoc />
    public void Split(string sourceImage, string firstPart, long chunkSizeBytes, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(firstPart))!);
        IntPtr wim = WIMCreateFile(sourceImage, WimGenericRead, WimOpenExisting, 0, 0, out _);
        if (wim == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open {sourceImage}");
        try
        {
            if (!WIMSetTemporaryPath(wim, Path.GetTempPath()))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            long partSize = chunkSizeBytes;
            if (!WIMSplitFile(wim, firstPart, ref partSize, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot split {sourceImage}");
        }
        finally
        {
            WIMCloseHandle(wim);
        }
    }

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr WIMCreateFile(string pszWimPath, uint dwDesiredAccess, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, uint dwCompressionType, out uint pdwCreationResult);

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WIMSetTemporaryPath(IntPtr hWim, string pszPath);

    [DllImport("wimgapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WIMSplitFile(IntPtr hWim, string pszPartPath, ref long pliPartSize, uint dwFlags);

    [DllImport("wimgapi.dll", SetLastError = true)]
    private static extern bool WIMCloseHandle(IntPtr hObject);
}
