/*
 * Three xUnit facts test build-side helpers. The first has RegMan write licences to a cfg file and
 * read them back. The second has MediaDispatch turn a medium name into a MediaRequest and answer
 * questions about each medium. The third has PackageSelection sort products into choices and mark
 * the deselected ones Ignore. Only the RegMan test touches the disk, in a temporary folder it
 * deletes at its end.
 */
using MelsaRa.BuildPE.Core;
using MelsaRa.BuildPE.MediaWriter;
using MelsaRa.Shared.WinRE;

namespace MelsaRa.Tests.BuildPE;

public class BuildPECoreTests
{
    [Fact]
    public void RegMan_ReadsBackTheLicencesItWroteInTheCfgFormat()
    {
        // CreateTempSubdirectory gives each run its own folder. The Directory.Delete at the end is
        // only reached when every assert before it passes.
        string cfg = Path.Combine(Directory.CreateTempSubdirectory("regman").FullName, "ooregman.cfg");
        // The data includes an ampersand in Company, an empty Company, one SubKey holding a
        // backslash and one licence without a SubKey, so the round trip must keep special
        // characters and empty values.
        var licences = new List<OOLicense>
        {
            new() { Product = "DiskImage", Version = "20", SubKey = @"Licence\Data", User = "ANNA", Company = "ACME & CO", SerialNo = "ABCX-1234" },
            new() { Product = "Salvo", Version = "21", User = "BEN", Company = "", SerialNo = "XYZ" },
        };

        RegMan.WriteCFG(cfg, licences);
        List<OOLicense> read = RegMan.ReadCFG(cfg);

        // The file is the xor-scrambled registry XML, not plain text.
        Assert.DoesNotContain("registry", File.ReadAllText(cfg));
        // The fields are compared as tuples in order, so the reader must keep the written order as
        // well as each value. SubKey is left out because it comes back changed.
        Assert.Equal(licences.Select(l => (l.Product, l.Version, l.User, l.Company, l.SerialNo)),
                     read.Select(l => (l.Product, l.Version, l.User, l.Company, l.SerialNo)));
        // "Licence\Data" is written but read back with a trailing backslash.
        Assert.Equal(@"Licence\Data\", read[0].SubKey);
        Directory.Delete(Path.GetDirectoryName(cfg)!, true);
    }

    [Fact]
    public void MediaDispatch_RoutesEachMediumAndKeepsOnlyTheUsbIsoAsIntermediate()
    {
        // Both calls pass the same work ISO and boot WIM. The asserts check that ISO is routed to
        // the work ISO path and WIM to the boot WIM path.
        MediaRequest iso = MediaDispatch.ForMedium("ISO", @"C:\out\r.iso", null, null, @"C:\work\OOBP.ISO", @"C:\work\boot.wim", "OODI");
        MediaRequest wim = MediaDispatch.ForMedium("WIM", @"C:\out\r.wim", null, null, @"C:\work\OOBP.ISO", @"C:\work\boot.wim", "OODI");

        Assert.Equal((MediaTarget.IsoFile, @"C:\work\OOBP.ISO"), (iso.Target, iso.IsoPath));
        Assert.Equal((MediaTarget.WimFile, @"C:\work\boot.wim"), (wim.Target, wim.WimPath));
        // ForMedium refuses "PREPARED", although ResultMediaType below maps it to "USB".
        Assert.Throws<ArgumentException>(() => MediaDispatch.ForMedium("PREPARED", "E:\\", null, null, "", "", ""));

        Assert.Equal(@"C:\out\r.iso", MediaDispatch.IsoOutputPath("ISO", @"C:\out\r.iso"));
        // USB gets no ISO output path, yet it is the one medium whose ISO counts as intermediate.
        Assert.Null(MediaDispatch.IsoOutputPath("USB", ""));
        Assert.True(MediaDispatch.IsIntermediateIso("USB", false));
        Assert.False(MediaDispatch.IsIntermediateIso("ISO", false));
        Assert.False(MediaDispatch.NeedsCanonicalIso("WIM", false));
        Assert.False(MediaDispatch.NeedsCanonicalIso("USB", true));
        Assert.Equal("USB", MediaDispatch.ResultMediaType("PREPARED"));
        Assert.Contains(MediaTarget.InPlaceWinRe, MediaDispatch.Facade.Targets);
    }

    [Fact]
    public void PackageSelection_LeavesOffOnlyDeselectedPackagesTheUserMayChange()
    {
        // All three products are Optional. The main product comes out Required, the tool with an
        // x64 download archive comes out AlwaysOn and as a download, and the one needing a licence
        // comes out Excluded.
        var main = new OOProductXML { Name = "Main", MainProduct = true, Optional = true };
        var tool = new OOProductXML { Name = "Tool", Optional = true, DownloadArchiveX64 = "https://example.invalid/t.zip" };
        var unlicensed = new OOProductXML { Name = "Licensed", Optional = true, NeedLicence = true };
        var products = new[] { main, tool, unlicensed };

        Assert.Equal(new[] { PackageChoice.Required, PackageChoice.AlwaysOn, PackageChoice.Excluded },
                     PackageSelection.Describe(products).Select(p => p.Choice));
        Assert.True(PackageSelection.Describe(products).Single(p => p.Product == tool).IsDownload);

        // Names match without regard to case. Of the three named products, only the tool is
        // returned and flagged Ignore, since the required and excluded ones are not the user's to
        // change.
        Assert.Equal(new[] { tool }, PackageSelection.Apply(products, new[] { "main", "TOOL", "licensed" }));
        Assert.True(tool.Ignore);
        Assert.False(main.Ignore || unlicensed.Ignore);

        // An empty list clears the tool's Ignore flag, so Apply sets the flag afresh on each call.
        Assert.Empty(PackageSelection.Apply(products, Enumerable.Empty<string>()));
        Assert.False(tool.Ignore);
    }
}
