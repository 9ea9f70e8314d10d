using MelsaRa.DiskImage.Contracts.DTOs;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Gets the names retention removes from the primary target out of the
/// cloud copy of the set as well, by handing them to a handler that removes
/// them from the store.
/// </summary>
public static class SecondCopyCloudRemovals
{
    /// <summary>
    /// Removes the given names from the cloud copy of a set. Null when nothing
    /// here can remove them.
    /// </summary>
    public static Func<BackupSet, RemoteDestinationDto, IReadOnlyList<string>, Task>? Handler
    {
        // Static and settable, so one handler serves every set in the process. Null makes Request
        // only log.
        get;
        set;
    }

    /// <summary>
    /// The names among <paramref name="removed"/> to send: the file name of each
    /// path, kept only when it passes <see cref="MirrorSecondCopyRemovalsRequestDto.IsPlainFileName"/>,
    /// duplicates folded away, newest versions first, capped at 500.
    /// </summary>
    public static IReadOnlyList<string> NamesToSend(IEnumerable<BackupFile> removed) =>
        removed
            .OrderByDescending(file => file.BackupTime ?? DateTime.MinValue)
            .Select(file => Path.GetFileName(file.Filename ?? string.Empty))
            .Where(MirrorSecondCopyRemovalsRequestDto.IsPlainFileName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(500)
            .ToList();

    /// <summary>
    /// Fire-and-forget entry: computes the names and runs the handler in the
    /// background, logging a failure, or finishes at once when there is nothing
    /// to send or no handler.
    /// </summary>
    public static Task Request(BackupSet backupSet, RemoteDestinationDto remote,
        IEnumerable<BackupFile> removed)
    {
        // Names are computed before the handler check, so an empty list returns at once without
        // logging.
        var names = NamesToSend(removed);
        if (names.Count == 0)
            return Task.CompletedTask;
        // The handler is read once, so a concurrent change of Handler cannot turn it null between
        // the check and the call.
        var handler = Handler;
        if (handler is null)
        {
            // With no handler the names are dropped after this log line; nothing here keeps them
            // for a later try.
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(
                $"SecondCopyCloudRemovals: the cloud copy of set {backupSet.ID} keeps "
                + $"{names.Count} version(s) retention removed; no service here removes them");
            return Task.CompletedTask;
        }
        // The work runs on the thread pool, so the caller never waits on the store. The returned
        // task still completes only after the handler does.
        return Task.Run(async () =>
        {
            try
            {
                // ConfigureAwait(false) keeps the continuation off any captured context, such as
                // the UI thread.
                await handler(backupSet, remote, names).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Every exception is caught and logged, so the returned task never faults and a
                // caller that drops it loses nothing.
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning(
                    $"SecondCopyCloudRemovals: could not hand {names.Count} name(s) of set "
                    + $"{backupSet.ID} to the service; asked again after the next retention pass: "
                    + $"{exception.Message}");
            }
        });
    }
}
