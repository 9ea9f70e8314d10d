using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Keeps a schedule's second-copy destination aligned with its primary backup location
/// after a day's run: any uncopied ancestor files needed to continue it, plus deletions
/// mirroring the primary's retained chain. Non-fatal and best-effort throughout — the
/// primary backup is already complete and validated by the time this runs. Only the
/// remote <c>firstRun</c>/<c>incremental</c> import passes are sticky-appended via
/// <see cref="IJobLogStore"/>, and scrubbed per file by a fresh pass, so a stale entry
/// never persists once its last file validates.
/// </summary>
public interface ISecondCopyMirror
{
    /// <summary>
    /// Chain files the <c>newBackupPath</c> day chain still references but that are not
    /// already present at the copy destination (so not yet copied). The new file is always
    /// excluded — it is what the current run just produced. Sorted by name.
    /// <para>
    /// For a remote copy destination (share/rclone) this runs rclone's directory listing,
    /// which refreshes the transient <c>_m_</c>/<c>_p_</c>/<c>_chain.json</c> state vanish
    /// watch as a side effect. That is harmless, not missed coverage: those files are never
    /// ancestors of a dated chain, and every chain/run file a dated day expects already
    /// exists at the destination, so their state is irrelevant here.
    /// </para>
    /// </summary>
    IReadOnlyList<string> MissingAncestors(string newBackupPath, string copyDestination,
        RemoteDestinationDto? remote = null);

    /// <summary>
    /// Deletes the given file names from the copy destination (that match diff
    /// retention's prune shapes — never the parent files, the transient state files, or
    /// anything outside the expected extensions). Split into the names actually deleted and
    /// the names that failed — a failure never throws and never deletes more than asked.
    /// </summary>
    (IReadOnlyList<string> Deleted, IReadOnlyList<string> Failed) DeleteFromCopy(
        string copyDestination, IReadOnlyList<string> fileNames,
        RemoteDestinationDto? remote = null);
}
