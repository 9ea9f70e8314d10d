/*
 * Checks that CreateNewFilename builds its path in the first of several target folders, fills
 * template placeholders and ends up with exactly one extension.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Info;

namespace MelsaRa.Tests.Shared;

public class FilenameTemplateTests
{
    [Fact]
    public void CreateNewFilename_FillsTemplatesInFirstFolder_AndAddsExtensionOnce()
    {
        var folders = new TargetPathCollection { new TargetPath("/t/first"), new TargetPath("/t/second") };

        Assert.Equal(Path.Combine("/t/first", Environment.MachineName + "_Full.dia"),
            BackupSet.CreateNewFilename(folders, "{DefaultPath}", "{ComputerName}_Full", ".dia"));
        // With a null path the first folder is still used, and {Extension} in the name takes the
        // ".dia" instead of a second one being appended.
        Assert.Equal(Path.Combine("/t/first", "Nightly.dia"),
            BackupSet.CreateNewFilename(folders, null, "Nightly{Extension}", ".dia"));
    }
}
