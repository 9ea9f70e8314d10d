using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.Logic.BackupImport;

/// <summary>One backup set the import will create: a chain of read files and its editable name.</summary>
public sealed class ImportedBackupSetPlan : ObservableObject
{
    public ImportedBackupSetPlan(List<ImportCandidate> files, string suggestedName)
    {
        Files = files;
        SuggestedName = suggestedName;
        _Name = suggestedName;
    }

    /// <summary>The chain, oldest first.</summary>
    public List<ImportCandidate> Files { get; }

    public string SuggestedName { get; }

    private string _Name;
    public string Name
    {
        get => _Name;
        set => SetProperty(ref _Name, value);
    }

    public void ResetToSuggestedName() => Name = SuggestedName;
}

/// <summary>What reading the selected files gave: the sets to create and the files that failed.</summary>
public sealed class BackupImportPlan
{
    public List<ImportedBackupSetPlan> Sets { get; } = new List<ImportedBackupSetPlan>();

    public List<ImportCandidate> Failed { get; } = new List<ImportCandidate>();

    public int ImportedFileCount { get; set; }

    public bool WasCancelled { get; set; }

    public bool IsEmpty => Sets.Count == 0;
}

/// <summary>
/// Reads the selected files, pulls in the parents of incremental files that were not selected,
/// groups the files into chains and, on commit, adds one backup set per chain.
/// </summary>
public static class BackupImportPlanner
{
    /// <param name="onAdded">Called for each parent file pulled in.</param>
    /// <param name="onChanged">Called whenever a file's state changes.</param>
    public static BackupImportPlan Build(IReadOnlyList<ImportCandidate> selected, Action<ImportCandidate> onAdded, Action<ImportCandidate> onChanged, CancellationToken cancellationToken)
    {
        var plan = new BackupImportPlan();
        var candidates = new List<ImportCandidate>(selected);
        var keys = new HashSet<string>(candidates.Select(c => c.Key), StringComparer.OrdinalIgnoreCase);

        // The list grows while parents are pulled in; they are read in the same pass.
        for (int i = 0; i < candidates.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                plan.WasCancelled = true;
                return plan;
            }

            ImportCandidate candidate = candidates[i];
            candidate.State = ImportCandidateState.Reading;
            onChanged?.Invoke(candidate);

            string problem = Read(candidate);
            if (problem == null)
            {
                foreach (string parent in MissingParents(candidate.BackupFile))
                {
                    if (!File.Exists(parent))
                    {
                        problem = Tools.ImportWizard_Problem_MissingParent;
                        break;
                    }

                    if (keys.Add(ImportCandidate.KeyOf(parent)))
                    {
                        var pulledIn = new ImportCandidate(parent, ImportCandidateOrigin.PulledInAsParent) { StatusText = Tools.ImportWizard_Origin_Parent };
                        candidates.Add(pulledIn);
                        onAdded?.Invoke(pulledIn);
                    }
                }
            }

            candidate.ProblemText = problem;
            candidate.State = problem == null ? ImportCandidateState.Imported : ImportCandidateState.Failed;
            onChanged?.Invoke(candidate);
        }

        var imported = candidates.Where(c => c.State == ImportCandidateState.Imported).ToList();
        plan.ImportedFileCount = imported.Count;
        plan.Failed.AddRange(candidates.Where(c => c.State == ImportCandidateState.Failed));
        foreach (List<ImportCandidate> chain in BackupChainGrouper.Group(imported))
        {
            plan.Sets.Add(new ImportedBackupSetPlan(chain, SuggestName(chain)));
        }

        return plan;
    }

    /// <summary>Adds one backup set per planned chain to the settings and returns the new sets.</summary>
    public static List<BackupSet> Commit(BackupImportPlan plan)
    {
        var added = new List<BackupSet>();
        foreach (ImportedBackupSetPlan setPlan in plan.Sets)
        {
            try
            {
                var backupSet = new BackupSet();
                // The oldest file sets up the set (scope, folder) the way a single import does.
                if (!backupSet.Import(setPlan.Files[0].Filename))
                {
                    Logging.Internals.Log?.Warning($"BackupImportPlanner: import of {setPlan.Files[0].Filename} failed");
                    continue;
                }

                backupSet.BackupFiles ??= new BackupFileCollection();
                foreach (ImportCandidate file in setPlan.Files)
                {
                    if (backupSet.BackupFiles.FindFile(file.Filename) == null)
                    {
                        backupSet.BackupFiles.Add(file.BackupFile);
                    }
                }

                if (!string.IsNullOrWhiteSpace(setPlan.Name))
                {
                    backupSet.Description = setPlan.Name.Trim();
                }

                SharedConfig.GlobalSettings.AddBackupSet(backupSet);
                added.Add(backupSet);
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Error($"BackupImportPlanner: adding backup set '{setPlan.Name}' failed: {ex.Message}");
            }
        }

        return added;
    }

    /// <summary>Returns null when the file was read, else the problem text.</summary>
    private static string Read(ImportCandidate candidate)
    {
        if (!File.Exists(candidate.Filename))
        {
            return Tools.ImportWizard_Problem_FileMissing;
        }

        try
        {
            candidate.BackupFile = BackupSet.CreateNewBackupFileFromFile(candidate.Filename, true);
        }
        catch (Exception ex)
        {
            Logging.Internals.Log?.Warning($"BackupImportPlanner: reading {candidate.Filename} failed: {ex.Message}");
            candidate.BackupFile = null;
        }

        return candidate.BackupFile == null ? Tools.ImportWizard_Problem_NotABackup : null;
    }

    /// <summary>The parent files an incremental backup names that no backup set holds yet.</summary>
    private static IEnumerable<string> MissingParents(BackupFile backupFile)
    {
        if (!backupFile.IsIncremental || backupFile.ParentList == null)
        {
            yield break;
        }

        string folder = Path.GetDirectoryName(backupFile.Filename) ?? string.Empty;
        foreach (string parentName in backupFile.ParentList)
        {
            string parent = Path.Combine(folder, parentName);
            if (SharedConfig.GlobalSettings?.BackupSets?.FindByFilename(parent) == null)
            {
                yield return parent;
            }
        }
    }

    /// <summary>The description stored in the newest file, else the oldest file's name.</summary>
    private static string SuggestName(List<ImportCandidate> chain)
    {
        string description = chain.Select(c => c.BackupFile?.Description).LastOrDefault(d => !string.IsNullOrWhiteSpace(d));
        return description ?? Path.GetFileNameWithoutExtension(chain[0].Filename);
    }
}
