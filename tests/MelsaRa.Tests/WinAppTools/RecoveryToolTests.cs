/*
 * Tests StartupMediaResultReader, which reads a key=value result file from a folder. It returns
 * null when the file is absent. Otherwise it returns a result whose fields fall back to false,
 * Unknown or null when lines are malformed, values unrecognized or empty.
 */
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;

namespace MelsaRa.Tests.WinAppTools;

public class RecoveryToolTests
{
    [Fact]
    public void StartupMediaResult_ReadsTheRecordThe013BuilderWrites()
    {
        string dir = Directory.CreateTempSubdirectory("startup-media").FullName;
        try
        {
            Assert.Null(StartupMediaResultReader.TryRead(dir));

            File.WriteAllLines(Path.Combine(dir, StartupMediaResultReader.ResultFileName), new[] { "Success=true", "MediaType=USB", "Target=E:" });
            StartupMediaCreationResult usb = StartupMediaResultReader.TryRead(dir);
            Assert.True(usb.Success);
            Assert.Equal(StartupMediaType.Usb, usb.MediaType);
            Assert.Equal("E:", usb.Target);

            // The line without "=" is ignored and the missing Success reads as false. "iso" is not
            // a recognized media type, and the empty Target value becomes null.
            File.WriteAllLines(Path.Combine(dir, StartupMediaResultReader.ResultFileName), new[] { "junk", "MediaType=iso", "Target=" });
            StartupMediaCreationResult other = StartupMediaResultReader.TryRead(dir);
            Assert.False(other.Success);
            Assert.Equal(StartupMediaType.Unknown, other.MediaType);
            Assert.Null(other.Target);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
