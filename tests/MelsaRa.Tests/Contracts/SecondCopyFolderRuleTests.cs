/*
 * Checks SecondCopyFolderRule.IsSameFolder: paths match after trimming while ignoring case,
 * trailing separators and "." segments, whereas a subfolder, an empty path or two nulls do not
 * match.
 */
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.Tests.Contracts;

public class SecondCopyFolderRuleTests
{
    [Theory]
    [InlineData("/backups/pc/", "/Backups/PC", true)]
    [InlineData(" /backups/pc ", "/backups/./pc", true)]
    [InlineData("/backups/pc/copy", "/backups/pc", false)]
    [InlineData("", "/backups", false)]
    [InlineData(null, null, false)]
    public void SameFolderIgnoresCaseTrailingSeparatorAndDots(string copy, string primary, bool expected)
        => Assert.Equal(expected, SecondCopyFolderRule.IsSameFolder(copy, primary));
}
