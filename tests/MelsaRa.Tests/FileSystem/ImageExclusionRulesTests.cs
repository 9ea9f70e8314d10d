/*
 * Checks how ImageExclusionRules, built for drive c, matches volume-relative paths against entries
 * given with or without a drive letter. The table lists path, directory flag, reparse flag and
 * expected result.
 */
using MelsaRa.Shared.FileSystem.DiskImage;

namespace MelsaRa.Tests.FileSystem;

public class ImageExclusionRulesTests
{
    /// <summary>
    /// The D: entry belongs to another drive, so it must match nothing on c. The doubled separators
    /// and the blank entry test how odd entries are read.
    /// </summary>
    private static readonly ImageExclusionRules Rules = new(
        new[] { "C:\\Windows\\Temp\\*.*", "\\pagefile.sys", "D:\\Other\\*", "\\Data\\*.log", "\\\\Doubled\\\\x.txt", " " },
        'c');

    /// <summary>
    /// The Windows\Temp\*.* entry excludes the folder itself and anything under it, but not a
    /// sibling whose name only begins the same. Matching ignores case and a missing leading
    /// separator. The \Data\*.log entry excludes a .log file in a subfolder but not a directory or
    /// reparse point named a.log or b.log.
    /// </summary>
    [Theory]
    [InlineData("\\Windows\\Temp", true, false, true)]
    [InlineData("\\Windows\\Temp\\x\\y.dat", false, false, true)]
    [InlineData("\\Windows\\TempFiles", true, false, false)]
    [InlineData("\\PAGEFILE.SYS", false, false, true)]
    [InlineData("pagefile.sys", false, false, true)]
    [InlineData("\\Data\\sub\\a.log", false, false, true)]
    [InlineData("\\Data\\a.log", true, false, false)]
    [InlineData("\\Data\\b.log", false, true, false)]
    [InlineData("\\Other\\x", false, false, false)]
    [InlineData("\\Doubled\\x.txt", false, false, true)]
    public void IsExcluded(string path, bool isDirectory, bool isReparsePoint, bool expected)
        => Assert.Equal(expected, Rules.IsExcluded(path, isDirectory, isReparsePoint));

    [Fact]
    public void NoEntries_ExcludeNothing()
    {
        // A null entry list gives an empty rule set that excludes nothing.
        var none = new ImageExclusionRules(null);
        Assert.True(none.IsEmpty);
        Assert.False(none.IsExcluded("\\pagefile.sys", false));
    }
}
