/*
 * Saves a backup set with a description, a target folder, a fixed-number retention of four and one
 * pinned file, then reads it back through a fresh collection and checks that each of these values
 * survived.
 */
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Logic.Backup;

namespace MelsaRa.Tests.Shared;

public class BackupSetStoreTests
{
    [Fact]
    public void SavedSet_IsFoundAgainByCollectionLoad()
    {
        var set = new BackupSet { Description = "Nightly", TargetFolder = "/t/target" };
        set.BackupSettings.RetentionPolicy.Mode = RetentionMode.FixedNumber;
        set.BackupSettings.RetentionPolicy.MaxBackupsToRetain = 4;
        set.BackupFiles.Add(new BackupFile { Filename = "/t/target/Full.dia", IsPinned = true });
        try
        {
            var saved = new BackupSetCollection { set };
            saved.Save();

            // A second, empty collection means the set can only come back from what Save stored,
            // not from the instance saved above.
            var loaded = new BackupSetCollection();
            loaded.Load();
            BackupSet back = loaded.FindByID(set.ID);

            Assert.NotNull(back);
            Assert.Equal(("Nightly", "/t/target", 4), (back.Description, back.TargetFolder, back.BackupSettings.RetentionPolicy.MaxBackupsToRetain));
            Assert.True(back.HasRetentionPolicy);
            Assert.True(Assert.Single(back.BackupFiles).IsPinned);
        }
        finally
        {
            // The set's folder is removed recursively in finally, so the cleanup runs whether or
            // not an assertion fails.
            Directory.Delete(set.BackupSetFolder, true);
        }
    }
}
