/*
 * Tests the backup import tools on real temporary folders. BackupFileScanner.Scan walks root
 * folders for backup image files, takes two boolean flags and an exclusion predicate, and returns
 * the matching paths. BackupImportPlanner.Build checks each candidate, marks missing files as
 * failed with a problem text, groups the rest into planned backup sets, and reports candidate
 * changes through a callback.
 */
using MelsaRa.DiskImage.Shared.Logic.BackupImport;

namespace MelsaRa.Tests.WinAppTools;

public class ImportToolTests
{
    [Fact]
    public void Scan_FindsBackupFiles_HonoursSubfolders_SystemFolders_AndExclusions()
    {
        string root = Directory.CreateTempSubdirectory("import-scan").FullName;
        try
        {
            string Write(string relative)
            {
                string path = Path.Combine(root, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "x");
                return path;
            }

            string image = Write("a.omg");
            Write("notes.txt");
            string nested = Write(Path.Combine("sub", "b.obk"));
            Write(Path.Combine("$RECYCLE.BIN", "c.vhdx"));
            string excluded = Write("d.vhdx");

            // With both flags true, the .txt file is not listed, the file under $RECYCLE.BIN is
            // not listed, the predicate drops d.vhdx, and the nested b.obk is found.
            var found = BackupFileScanner.Scan(new[] { root }, true, true, path => path == excluded, null, CancellationToken.None);
            Assert.Equal(new[] { image, nested }.OrderBy(p => p), found.OrderBy(p => p));

            // With both flags false and no predicate, only files directly under root are returned,
            // so d.vhdx comes back and both subfolder files do not.
            var flat = BackupFileScanner.Scan(new[] { root }, false, false, null, null, CancellationToken.None);
            Assert.Equal(new[] { image, excluded }.OrderBy(p => p), flat.OrderBy(p => p));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Build_FailsMissingFiles_AndPlansOneSetPerChain()
    {
        string root = Directory.CreateTempSubdirectory("import-plan").FullName;
        try
        {
            string present = Path.Combine(root, "weekly.omg");
            File.WriteAllText(present, "x");
            var missing = new ImportCandidate(Path.Combine(root, "gone.omg"), ImportCandidateOrigin.FromFile);
            var found = new ImportCandidate(present, ImportCandidateOrigin.FromScan);
            int changes = 0;

            // The callback fires on each candidate change; these two candidates produce four calls
            // in all.
            BackupImportPlan plan = BackupImportPlanner.Build(new[] { missing, found }, null, _ => changes++, CancellationToken.None);

            Assert.False(plan.WasCancelled);
            Assert.Equal(4, changes);
            Assert.Equal(new[] { missing }, plan.Failed);
            Assert.Equal(ImportCandidateState.Failed, missing.State);
            Assert.NotNull(missing.ProblemText);
            Assert.Equal(1, plan.ImportedFileCount);
            ImportedBackupSetPlan set = Assert.Single(plan.Sets);
            Assert.Equal(new[] { found }, set.Files);
            // The planned set is named after its file name without the extension.
            Assert.Equal("weekly", set.Name);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
