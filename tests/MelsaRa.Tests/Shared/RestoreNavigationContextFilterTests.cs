/*
 * Checks which backup sets each restore context lists, judged by scope. Full-system restore takes
 * only computer sets, selected-drive restore takes computer and drive sets, file restore takes
 * only file sets, and manual takes all three; a null set matches no context.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;

namespace MelsaRa.Tests.Shared;

public class RestoreNavigationContextFilterTests
{
    /// <summary>
    /// Wraps a bare BackupSet with only its scope set, so the scope alone decides the match.
    /// </summary>
    private static BackupSetViewModel Set(BackupScope scope) => new(new BackupSet { BackupScope = scope });

    [Theory]
    [InlineData(RestoreNavigationContext.FullSystem, true, false, false)]
    [InlineData(RestoreNavigationContext.SelectedDrives, true, true, false)]
    [InlineData(RestoreNavigationContext.FileRestore, false, false, true)]
    [InlineData(RestoreNavigationContext.Manual, true, true, true)]
    public void RestoreWizard_ListsTheSetsItCanRestore(RestoreNavigationContext context, bool computer, bool drives, bool files)
    {
        Assert.Equal((computer, drives, files), (
            RestoreNavigationContextFilter.Matches(Set(BackupScope.Computer), context),
            RestoreNavigationContextFilter.Matches(Set(BackupScope.Drives), context),
            RestoreNavigationContextFilter.Matches(Set(BackupScope.Files), context)));
        Assert.False(RestoreNavigationContextFilter.Matches(null, context));
    }
}
