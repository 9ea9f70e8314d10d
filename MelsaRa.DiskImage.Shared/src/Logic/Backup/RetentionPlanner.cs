using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary> Decides which old versions of a backup set to delete, and why. It deletes nothing itself. </summary>
public static class RetentionPlanner
{
    /// <summary>
    /// Plans deletions for <paramref name="backupSet" /> using its retention policy, then spares
    /// any chain whose files another plan also lists, so it is not deleted while that plan lives.
    /// </summary>
    /// <param name="backupSet">The backup set to plan for.</param>
    /// <param name="useLiveCheck">
    /// <see langword="true" /> to check the disk for files that appear missing; <see langword="false" /> to trust the
    /// cached result instead.
    /// </param>
    public static RetentionPlan Plan(BackupSet backupSet, bool useLiveCheck = true)
    {
        if (backupSet?.BackupFiles == null || !backupSet.HasRetentionPolicy)
        {
            return RetentionPlan.Empty;
        }

        RetentionPolicy policy = backupSet.BackupSettings.RetentionPolicy;

        RetentionPlan plan = policy.EffectiveMode == RetentionMode.History
            ? PlanHistory(backupSet.BackupFiles, policy.GetHistoryRules(), useLiveCheck)
            : Plan(backupSet.BackupFiles, policy.MaxBackupsToRetain, useLiveCheck);

        return !plan.AnythingToDelete
            ? plan
            : SpareChainsWith(plan, backupSet.GetVersionsSharedWithOtherPlans());
    }

    /// <summary>
    /// Takes back any chain that contains a file in <paramref name="sharedFiles" /> — a version
    /// another plan also lists.
    /// </summary>
    /// <remarks>
    /// It removes a whole chain rather than a single file.  Dropping just the shared file would
    /// leave the versions on top of it with nothing beneath, which is the same as deleting it.
    /// </remarks>
    internal static RetentionPlan SpareChainsWith(RetentionPlan plan, IReadOnlyCollection<string> sharedFiles)
    {
        if (sharedFiles.Count == 0 || !plan.AnythingToDelete)
        {
            return plan;
        }

        List<IReadOnlyList<BackupFile>> kept = plan.ChainsToDelete
                                                   .Where(chain => !chain.Any(f => f.Filename != null && sharedFiles.Contains(f.Filename)))
                                                   .ToList();

        if (kept.Count == plan.ChainsToDelete.Count)
        {
            return plan;
        }

        List<BackupFile> delete = kept.SelectMany(chain => chain).ToList();
        // The spared count is taken from the file totals, so it covers every file in every chain
        // that was taken back, not only the shared files themselves.
        int spared              = plan.FilesToDelete.Count - delete.Count;

        Log?.Info($"Retention: {spared} version(s) kept because another plan lists them too");

        // Every chain was spared — the plan degrades to "nothing to delete" rather than carrying an
        // empty chain list and an outcome that contradicts it.
        RetentionOutcome outcome = delete.Count > 0        ? plan.Outcome :
                                   plan.Outcome == RetentionOutcome.OutsideHistory ? RetentionOutcome.WithinHistory :
                                   RetentionOutcome.WithinLimit;

        // Spared files stay on disk, so they are added back to the count that remains after the
        // plan runs.
        return new RetentionPlan(delete, outcome, plan.LiveCountBefore, plan.LiveCountAfter + spared, plan.ChainCount,
                                 plan.OrphanedCount, kept, plan.KeptReasons);
    }

    // ------------------------------------------------------------------ history policy

    /// <summary>
    /// Plans deletions for a set's files under a grandfather-father-son policy.  The shared
    /// planner works in candidates, so each file is wrapped first and the
    /// answer mapped back to the original rows.
    /// </summary>
    public static RetentionPlan PlanHistory(BackupFileCollection files, HistoryRetentionRules rules, bool useLiveCheck = true)
    {
        if (files == null || rules == null)
        {
            return RetentionPlan.Empty;
        }

        // Logged rows and files already marked for deletion are not restore points.  The first
        // occurrence of each path wins.
        List<BackupFile> live = files.Where(f => f.DeletionReason == BackupFile.DeletionReasonType.NotDeleted               &&
                                                 !f.IsFromFailedRun                                           &&
                                                 !string.IsNullOrEmpty(f.Filename)                            &&
                                                 IsAccessible(f, useLiveCheck))
                                     .ToList();

        var byId       = new Dictionary<string, BackupFile>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<RetentionCandidate>();
        foreach (BackupFile file in live)
        {
            // Only the first row for a path becomes a candidate, so the planner's ids map back to
            // exactly one row.
            if (byId.TryAdd(file.Filename, file))
            {
                candidates.Add(ToCandidate(file));
            }
        }

        HistoryRetentionResult result = HistoryRetentionPlanner.Plan(candidates, rules);

        // Every id the planner returns came from candidates built here, so the dictionary lookup
        // cannot miss.
        var deleteGroups = result.DeleteGroups.Select(g => (IReadOnlyList<BackupFile>)g.Select(c => byId[c.Id]).ToList()).ToList();
        var delete       = deleteGroups.SelectMany(g => g).ToList();

        // Only keeps that are real files here.
        Dictionary<BackupFile, RetentionReason> keptReasons = result.Kept
                                                                    .Where(k => byId.ContainsKey(k.Key))
                                                                    .ToDictionary(k => byId[k.Key], k => k.Value);

        RetentionOutcome outcome = delete.Count > 0 ? RetentionOutcome.OutsideHistory
                                                    : RetentionOutcome.WithinHistory;

        // The chain count is the number of full backups among the candidates.
        return new RetentionPlan(delete, outcome, result.RestorableCount, result.RestorableCount - delete.Count,
                                 candidates.Count(c => c.IsBase), result.Unrestorable.Count, deleteGroups, keptReasons);
    }

    /// <summary>Maps a backup-set row onto the shared planner's candidate.</summary>
    internal static RetentionCandidate ToCandidate(BackupFile file)
    {
        var ancestors = new List<string>();
        if (file.IsIncremental)
        {
            if (file.ParentList != null)
            {
                // Empty parent entries are dropped; the recorded base is added last, after the
                // parent list.
                ancestors.AddRange(file.ParentList.Where(p => !string.IsNullOrEmpty(p)));
            }

            if (!string.IsNullOrEmpty(file.BaseFilename))
            {
                ancestors.Add(file.BaseFilename);
            }
        }

        return new RetentionCandidate(file.Filename, SortTime(file), !file.IsIncremental, ancestors,
                                      file.IsPinned);
    }

    // ------------------------------------------------------------------ missing versions in history terms

    /// <summary>
    /// The filenames among <paramref name="versions" /> whose files are missing and that the history policy would
    /// have removed, leaving out any that an existing version still rests on.  Built on the same shared planner
    /// <see cref="PlanHistory" /> deletes with, so the answer matches what a prune would actually do.
    /// </summary>
    public static IReadOnlySet<string> MissingVersionsRemovedByHistory(IEnumerable<HistoryVersionState> versions,
                                                                       HistoryRetentionRules        rules)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (versions == null || rules == null)
        {
            return result;
        }

        // A path listed more than once keeps its first reading rather than entering the planner twice.
        List<HistoryVersionState> all = versions.Where(v => v?.Candidate != null && !string.IsNullOrEmpty(v.Candidate.Id))
                                                .GroupBy(v => v.Candidate.Id, StringComparer.OrdinalIgnoreCase)
                                                .Select(g => g.First())
                                                .ToList();

        // The common case — nothing missing — costs no planning at all.
        if (!all.Any(v => !v.Exists && !v.Candidate.IsPinned))
        {
            return result;
        }

        // The policy runs per validation run, and a run only lists its own versions, so each run is
        // planned on its own — ending at the run's newest existing version, with no next run in view.
        foreach (IGrouping<string, HistoryVersionState> runGroup in all.GroupBy(v => FolderKey(v.Candidate.Id),
                                                                                StringComparer.OrdinalIgnoreCase))
        {
            // Pinned versions are never counted as missing or as the run's time, but they still go
            // to the planner with the rest of the run.
            List<HistoryVersionState> inRun     = runGroup.Where(v => !v.Candidate.IsPinned).ToList();
            bool                      hasMissing = inRun.Any(v => !v.Exists);
            // A run with nothing missing needs no planning, and a run with nothing existing has no
            // point in time to plan from.
            if (!hasMissing || !inRun.Any(v => v.Exists))
            {
                continue;
            }

            // Versions newer than the run's newest existing one are left out, so the projection
            // matches the prune that ran when that version was the latest.
            DateTime runAt = inRun.Where(v => v.Exists).Max(v => v.Candidate.BackupTime);

            HistoryRetentionResult projected = HistoryRetentionPlanner.Plan(runGroup.Where(v => v.Candidate.BackupTime <= runAt)
                                                                                    .Select(v => v.Candidate),
                                                                            rules);
            var missingIds = new HashSet<string>(inRun.Where(v => !v.Exists).Select(v => v.Candidate.Id),
                                                 StringComparer.OrdinalIgnoreCase);

            foreach (RetentionCandidate candidate in projected.DeleteGroups.SelectMany(g => g))
            {
                if (missingIds.Contains(candidate.Id))
                {
                    result.Add(candidate.Id);
                }
            }
        }

        // A restore point stays while any existing version still rests on it.
        if (result.Count > 0)
        {
            // This is applied after every run is planned, because a version in one run can rest on
            // a missing version listed under another folder key.
            result.ExceptWith(AncestorsOfExisting(all));
        }

        return result;
    }

    /// <summary>The ids of every version that an existing version needs in order to restore.</summary>
    private static HashSet<string> AncestorsOfExisting(List<HistoryVersionState> all)
    {
        var byId    = new Dictionary<string, RetentionCandidate>(StringComparer.OrdinalIgnoreCase);
        var byName  = new Dictionary<string, RetentionCandidate>(StringComparer.OrdinalIgnoreCase);
        foreach (RetentionCandidate c in all.Select(v => v.Candidate))
        {
            byId[c.Id] = c;

            // A file name shared by several versions is ambiguous and resolves to nothing.
            string nameKey = NameKey(c.Id);
            // A second version with the same file name turns the entry to null, and later versions
            // keep it null, so a lookup by name never picks one of two candidates at random.
            byName[nameKey] = byName.ContainsKey(nameKey) ? null : c;
        }

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack  = new Stack<RetentionCandidate>(all.Where(v => v.Exists).Select(v => v.Candidate));

        while (stack.Count > 0)
        {
            foreach (string ancestor in stack.Pop().Ancestors ?? Array.Empty<string>())
            {
                RetentionCandidate parent = string.IsNullOrEmpty(ancestor)  ? null :
                                            byId.TryGetValue(ancestor, out RetentionCandidate byPath) ? byPath :
                                            byName.TryGetValue(NameKey(ancestor), out RetentionCandidate byLeaf) ? byLeaf :
                                            null;
                // Adding to result before pushing means each ancestor is walked once, so cyclic or
                // shared ancestry cannot loop forever.
                if (parent != null && result.Add(parent.Id))
                {
                    stack.Push(parent);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Groups versions by their folder and extension, so each validation run is planned on its own.
    /// </summary>
    private static string FolderKey(string id)
    {
        try
        {
            // Versions in one folder with the same extension are treated as one validation run; a
            // path that Path cannot parse falls into one shared empty key.
            return Path.Combine(Path.GetDirectoryName(id) ?? string.Empty,
                                "*" + Path.GetExtension(id));
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>Versions the next scheduled run's history pruning would delete.</summary>
    public static IReadOnlyList<BackupFile> LeavingAfterNextRun(BackupSet backupSet, DateTime nextRun)
    {
        if (backupSet?.BackupFiles == null ||
            backupSet.BackupSettings.RetentionPolicy.EffectiveMode != RetentionMode.History)
        {
            return Array.Empty<BackupFile>();
        }

        // Presumed, not checked from disk: a network share makes every existence probe a round trip.
        List<BackupFile> live = backupSet.BackupFiles.Where(f => f.DeletionReason == BackupFile.DeletionReasonType.NotDeleted &&
                                                                 !f.IsFromFailedRun                            &&
                                                                 !string.IsNullOrEmpty(f.Filename)             &&
                                                                 f.IsPresumedAccessible)
                                         .ToList();
        if (live.Count == 0)
        {
            return Array.Empty<BackupFile>();
        }

        // The next backup is not laid down on disk yet, so model it: it becomes the newest restore
        // point, and after a full backup a new chain starts — otherwise everything still chained
        // to the old full is carried along, even though the next backup will orphan it.
        var byId       = new Dictionary<string, BackupFile>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<RetentionCandidate>();
        foreach (BackupFile file in live)
        {
            if (byId.TryAdd(file.Filename, file))
            {
                candidates.Add(ToCandidate(file));
            }
        }

        BackupSettings                  settings = backupSet.BackupSettings;
        FullBackupCadence cadence  = settings.ExecutionPolicy.GetEffectiveCadence(settings.RetentionPolicy);
        // live is non-empty here, so First cannot throw; versions with no backup time sort as the
        // oldest.
        BackupFile                      newest   = live.OrderByDescending(SortTime).First();
        BackupFile                      lastFull = live.Where(f => !f.IsIncremental).OrderByDescending(SortTime).FirstOrDefault();

        // The next run counts as a full backup when there is no full to build on, when the
        // strategy allows only full backups, or when the cadence calls for one.
        bool nextIsFull = settings.BackupStrategy == BackupStrategy.FullOnly ||
                          lastFull == null           ||
                          RetentionCalendar.RequiresFullBackup(cadence, nextRun, SortTime(lastFull),
                                                               backupSet.BackupFiles.CountIncrementalSinceLastFull(),
                                                               settings.ExecutionPolicy.FullEveryNIncrementalCount);

        var ancestors = new List<string>();
        if (!nextIsFull)
        {
            // A differential rests only on the last full backup; an incremental rests on the
            // newest version and inherits that version's ancestors, so the whole chain beneath it
            // stays protected.
            BackupFile parent = settings.BackupStrategy == BackupStrategy.Differential ? lastFull : newest;
            ancestors.Add(parent.Filename);
            if (settings.BackupStrategy != BackupStrategy.Differential)
            {
                ancestors.AddRange(ToCandidate(parent).Ancestors);
            }
        }

        // The placeholder takes part in planning only as the newest restore point; it is never in
        // byId, so it is filtered out of the returned list below.
        candidates.Add(new RetentionCandidate(NextRunId, nextRun, nextIsFull, ancestors, false));

        HistoryRetentionResult prune = HistoryRetentionPlanner.Plan(candidates,
                                                                    settings.RetentionPolicy.GetHistoryRules());

        return prune.DeleteGroups.SelectMany(g => g)
                    .Where(c => byId.ContainsKey(c.Id))
                    .Select(c => byId[c.Id])
                    .OrderBy(SortTime)
                    .ToList();
    }

    // ------------------------------------------------------------------ keep-N-chains policy

    /// <summary>
    /// Plans deletions for <paramref name="files" /> given how many restore points to keep.
    /// </summary>
    /// <remarks>
    /// A chain is only counted while it has a base backup, and is only deleted whole, oldest first —
    /// never a file that would leave an incremental without its base.
    /// </remarks>
    public static RetentionPlan Plan(BackupFileCollection files, int maxToRetain, bool useLiveCheck = true)
    {
        // A non-positive count means no retention at all, so there is nothing to plan.
        if (files == null || maxToRetain <= 0)
        {
            return RetentionPlan.Empty;
        }

        // A file listed twice would otherwise form a chain per occurrence.  Deduplicating on the
        // filename keeps the first copy.  Logged rows are already gone from disk, and re-planning
        // must not try to schedule them again.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<BackupFile> live = files.Where(f => f.DeletionReason == BackupFile.DeletionReasonType.NotDeleted &&
                                                 !f.IsFromFailedRun                            &&
                                                 IsAccessible(f, useLiveCheck)                 &&
                                                 (string.IsNullOrEmpty(f.Filename) || seenPaths.Add(f.Filename)))
                                     .ToList();

        List<BackupChain> chains = BuildChains(live);
        int               orphanCount = chains.Where(c => !c.HasBaseBackup).Sum(c => c.Files.Count);
        // Orphaned files are live but cannot be restored, so they never count toward the limit.
        int               restorable  = live.Count - orphanCount;

        // At or under the limit, nothing is deleted and the counts before and after are the same.
        if (restorable <= maxToRetain)
        {
            return new RetentionPlan(Array.Empty<BackupFile>(), RetentionOutcome.WithinLimit, restorable, restorable,
                                     chains.Count, orphanCount, null, null);
        }

        // The newest chain with a base backup is kept no matter how small the limit is.
        var delete = new List<BackupFile>();
        var groups = new List<IReadOnlyList<BackupFile>>();
        int countAfter = restorable;
        for (var i = 0; i < chains.Count && countAfter > maxToRetain; i++)
        {
            BackupChain chain = chains[i];
            if (!chain.HasBaseBackup)
            {
                continue;
            }

            // Orphaned chains after this one do not count, because only a chain with a base backup
            // is a restore point.
            if (!chains.Skip(i + 1).Any(c => c.HasBaseBackup))
            {
                // Last chain with a base backup — without this guard a large chain would delete
                // the only restorable backup left.
                break;
            }

            var after = countAfter - chain.Files.Count;
            // Stopping here keeps at least maxToRetain restore points after the plan.
            if (after < maxToRetain)
            {
                break;
            }

            List<BackupFile> chainDelete = chain.DeletionOrder().ToList();
            delete.AddRange(chainDelete);
            groups.Add(chainDelete);
            countAfter = after;
        }

        // An empty delete list means every chain was held back by the guards above, so the outcome
        // stays WithinLimit.
        return new RetentionPlan(delete, delete.Count > 0 ? RetentionOutcome.LimitReached : RetentionOutcome.WithinLimit,
                                 restorable, countAfter, chains.Count, orphanCount, groups, null);
    }

    private static bool IsAccessible(BackupFile file, bool useLiveCheck)
    {
        // With the live check off, the cached flag is used instead and the disk is never touched.
        return !useLiveCheck ? file.IsPresumedAccessible : file.FileExists;
    }

    /// <summary>
    /// Groups the backups into chains — a base backup and everything resting on it.  An
    /// incremental is matched to its base by path first, and by file name if that fails: a
    /// restore point keeps its original recorded path even after the folder is moved.
    /// An incremental matching neither is put in a chain of its own — orphaned, and never
    /// counted as a restore point.
    /// </summary>
    private static List<BackupChain> BuildChains(List<BackupFile> live)
    {
        // Each full backup starts its own chain; incrementals are attached afterwards, so the
        // order of rows does not matter.
        var chains = live.Where(f => !f.IsIncremental).Select(f => new BackupChain(f)).ToList();

        var           byFullPath = new Dictionary<string, BackupChain>(StringComparer.OrdinalIgnoreCase);
        var           byBaseName = new Dictionary<string, BackupChain>(StringComparer.OrdinalIgnoreCase);
        foreach (BackupChain chain in chains)
        {
            string path     = chain.BaseBackup.Filename ?? string.Empty;
            // TryAdd keeps the first chain for a path; a later base with the same path can still
            // be found by name only if its name is unique.
            byFullPath.TryAdd(path, chain);
            string nameKey  = NameKey(path);
            // Same rule as for versions: two base backups with one file name make the name lookup
            // resolve to nothing, so an incremental is never attached to a guessed base.
            byBaseName[nameKey] = byBaseName.ContainsKey(nameKey) ? null : chain;
        }

        foreach (BackupFile file in live.Where(f => f.IsIncremental))
        {
            BackupChain chain = ResolveChain(file, byFullPath, byBaseName);
            if (chain != null)
            {
                chain.Add(file);
            }
            else
            {
                // An incremental that finds no base is put in a chain of its own; several such
                // incrementals are never merged together.
                chains.Add(new BackupChain(file));   // orphaned — no base backup to rest on
            }
        }

        // Oldest first, with a stable tie-break so the result does not depend on arrival order.
        return chains.OrderBy(c => c.Anchor).ThenBy(c => NameKey(c.Files[0].Filename), StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static BackupChain ResolveChain(BackupFile                   file,
                                            Dictionary<string, BackupChain> byFullPath,
                                            Dictionary<string, BackupChain> byBaseName)
    {
        // A file can record several ancestors; any of them that resolves places it in that chain.
        if (file.ParentList != null)
        {
            foreach (string parent in file.ParentList)
            {
                BackupChain match = Lookup(parent, byFullPath, byBaseName);
                if (match != null)
                {
                    return match;
                }
            }
        }

        return Lookup(file.BaseFilename, byFullPath, byBaseName);
    }

    /// <summary>Resolves one recorded path: the exact path first, then by file name alone.</summary>
    private static BackupChain Lookup(string                          reference,
                                      Dictionary<string, BackupChain> byFullPath,
                                      Dictionary<string, BackupChain> byBaseName)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return null;
        }

        return byFullPath.TryGetValue(reference, out BackupChain byPath)                           ? byPath :
               byBaseName.TryGetValue(NameKey(reference), out BackupChain byName) ? byName :
               null;
    }

    /// <summary>The file-name part of a path, compared ordinal-ignore-case.</summary>
    private static string NameKey(string filename)
    {
        if (string.IsNullOrEmpty(filename))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFileName(filename);
        }
        catch
        {
            // Returning the whole string still gives a key, so the version is still compared
            // rather than dropped.
            return filename;   // path not representable on this OS — compare whole-string
        }
    }

    private static DateTime SortTime(BackupFile file)
    {
        // A missing time sorts as the earliest possible value, so such a version comes first in an
        // oldest-first order.
        return file.BackupTime ?? DateTime.MinValue;
    }

    /// <summary> Sentinel filename of the synthetic next-run placeholder.  Unlisted, so it never reaches disk paths. </summary>
    private const string NextRunId = "\0next-run";

    /// <summary>
    /// One base backup with the incrementals that rest on it.
    /// </summary>
    private sealed class BackupChain
    {
        private readonly List<BackupFile> _files = new();

        internal BackupChain(BackupFile first)
        {
            _files.Add(first);
            HasBaseBackup = !first.IsIncremental;
            BaseBackup    = HasBaseBackup ? first : null;
            Anchor        = SortTime(first);
        }

        internal BackupFile BaseBackup { get; }

        internal bool HasBaseBackup { get; }

        /// <summary>Chains are ordered by this: the time of the chain's first file.</summary>
        internal DateTime Anchor { get; }

        internal IReadOnlyList<BackupFile> Files => _files;

        internal void Add(BackupFile file)
        {
            _files.Add(file);
        }

        /// <summary>Everything except the base, newest first, with the base last.</summary>
        internal IEnumerable<BackupFile> DeletionOrder()
        {
            // Incrementals go first and newest first, so no file is deleted while a later one
            // still rests on it.
            foreach (BackupFile incremental in _files.Where(f => !ReferenceEquals(f, BaseBackup)).OrderByDescending(SortTime))
            {
                yield return incremental;
            }

            if (BaseBackup != null)
            {
                yield return BaseBackup;
            }
        }
    }
}
