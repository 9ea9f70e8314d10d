/*
 * Builds a root object holding two volume children and checks that ticking only the root carries
 * the selection down, so both volumes count as selected children and every volume reports itself
 * fully selected.
 */
using MelsaRa.DiskImage.Shared.Logic.FileObjects;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.Tests.Shared;

public class BackupFileObjectTests
{
    [Fact]
    public void TickingTheRoot_SelectsTheVolumesUnderIt()
    {
        var root = new BackupFileObject(new AbstractFile(AbstractObjectType.Root, null), null);
        root.CreateEmptyChildren();
        for (int i = 0; i < 2; i++)
        {
            var volume = new BackupFileObject(new AbstractFile(AbstractObjectType.Volume, null), root);
            volume.CreateEmptyChildren();
            root.InsertChild(i, volume);
        }

        root.IsSelected = true;

        Assert.Equal(2, root.AllSelectedChildren.Count);
        Assert.True(root.AreAllVolumesFullySelected);
    }
}
