using System;
using System.Threading;
using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// Registers the engine's progress callbacks so they deliver phase, percent, bytes and current item,
/// and runs one imaging operation with cancellation wired to the engine. The callback table and its
/// ordering are from context/engine-progress-callbacks.md; the design is in context/decisions.md.
/// </summary>
/// <remarks>
/// The router guarantees the callbacks are unregistered afterwards even on failure
/// (context/checkpoints.md → "callbacks use process-global static members"). It owns cancellation.
/// See context/decisions.md → "Cancellation".
/// </remarks>
public sealed class EalCallbackRouter
{
    public const int Success = 0;

    /// <summary>
    /// Static, so the one-at-a-time rule covers every router instance in the process. The engine
    /// callbacks are process-global, and two runs would overwrite each other's registrations.
    /// </summary>
    private static readonly SemaphoreSlim SingleFlight = new SemaphoreSlim(1, 1);

    private readonly IEalEngine _engine;
    private readonly IEalCallbackRegistrar _registrar;
    private readonly Action<string>? _trace;
    private string? _refusedQuestion;

    /// <param name="trace">
    /// Optional sink for per-callback diagnostics (message, scope, status, etc.). Built to
    /// verify callback delivery against the real engine.
    /// </param>
    public EalCallbackRouter(IEalEngine engine, IEalCallbackRegistrar registrar, Action<string>? trace = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(registrar);

        _engine = engine;
        _registrar = registrar;
        _trace = trace;
    }

    /// <summary>
    /// True when the destination already holds a file at the path <c>path</c>. Used to find an
    /// incomplete image the engine left behind. Null = answer nothing.
    /// </summary>
    public Func<string, bool>? FileExists { get; init; }

    /// <summary>
    /// Deletes the file at the given path. Applied whenever the engine reports an incomplete image
    /// left behind, including the nonzero silent case.
    /// Null = leave whatever is there.
    /// </summary>
    public Action<string>? DeleteFile { get; init; }

    /// <summary>
    /// Binds "the engine wrote a readable file at the requested destination" to the run outcome
    /// (context/decisions.md § "Success means the file was written, not that perform returned
    /// zero"). Default false: the assurance is opt-in.
    /// </summary>
    public bool ConfirmBackupWritten { get; init; }

    /// <summary>
    /// The written file's byte length for the written check, or null when the file is not
    /// present/readable. Default null: the real length is never invented.
    /// </summary>
    public Func<string, long?>? BackupFileLength { get; init; }

    /// <summary>
    /// Time source for the time-remaining estimate. Left unset, the estimator reads
    /// <see cref="TimeProvider.System"/>; tests inject a fake one to drive progress at any rate.
    /// </summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>
    /// Runs a backup, blocking until the engine finishes (or fails). Throws on a nonzero engine
    /// result. Progress is reported to <paramref name="sink"/> on the engine's callback thread.
    /// </summary>
    /// <param name="verifyOverride">
    /// Decides verification separately from <c>request.VerifyAfterBackup</c> when the caller
    /// needs the decision to come from facts established after the engine finished.
    /// </param>
    /// <param name="imageWritten">
    /// Invoked once the backup has passed the result and written checks, before the
    /// verify pass — the seam the caller records backup evidence through, so verify
    /// failure cannot veto backup truth.
    /// </param>
    /// <exception cref="EalBusyException">Another operation is already showing progress in this process.</exception>
    public void RunBackup(
        EalBackupRequest request,
        IEngineProgressSink sink,
        CancellationToken cancellationToken,
        Func<bool>? verifyOverride = null,
        Action? imageWritten = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sink);

        // A zero timeout fails at once instead of queueing a second run behind the first.
        if (!SingleFlight.Wait(millisecondsTimeout: 0))
        {
            throw new EalBusyException("An imaging operation is already running in this process.");
        }

        // Cancellation wired to the engine.
        using var cancelLink = cancellationToken.Register(static state =>
        {
            var self = (EalCallbackRouter)state!;
            try
            {
                self._engine.AbortCurrentProcessing();
            }
            catch
            {
                // No engine operation in flight; nothing to abort.
            }
        }, this);

        // A fresh state per run, so percent, bytes and the one-time abort flag never carry over
        // between runs.
        var state = new ProgressState(Clock);

        try
        {
            // Cleared before registering, so slots left set by an earlier run, including ones this
            // run does not set, cannot fire into this run's sink.
            _registrar.ResetAll();
            if (request.IsFileBackup)
            {
                RegisterFileBackupCallbacks(sink, cancellationToken, state);
            }
            else
            {
                RegisterBackupCallbacks(sink, cancellationToken, state);
            }
            RegisterUnattendedQuestionHandlers();
            // This has to come after registration and before the engine call, so the first
            // callback already maps into the reduced 0-60 slice when verify is expected.
            state.BeginImagingPhase(verifyExpected: request.VerifyAfterBackup);

            // The exclusion list is cleared for every image run; only a full image registers excludes.
            var incremental = request.Incremental && !string.IsNullOrEmpty(request.BaseImagePath);
            if (!request.IsFileBackup)
            {
                ApplyImageExclusions(request, incremental);
            }

            // Checked before the engine call because cancelling earlier found no engine operation
            // to abort.
            cancellationToken.ThrowIfCancellationRequested();

            // These engine calls block until the engine finishes, and all progress arrives through
            // the registered callbacks meanwhile.
            var result = request.IsFileBackup
                ? (incremental
                    ? _engine.CreateIncrementalFileBackup(
                        request.BaseImagePath!, request.DestinationPath,
                        request.Compression, request.Encryption, request.Comment, request.Password)
                    : _engine.CreateFileBackup(
                        request.FileBackupSet!, request.DestinationPath,
                        request.Compression, request.Encryption, request.Comment, request.Password))
                : (incremental
                    ? _engine.CreateIncrementalImage(
                        request.BaseImagePath!, request.DestinationPath,
                        request.Compression, request.Encryption, request.Comment, request.Password)
                    : _engine.CreateImage(request.Drives!, request.Volumes!, request.Regions!, request.DestinationPath,
                        request.Compression, request.ImageType, request.ImageFormat, request.Encryption,
                        request.Comment, request.Password));

            // Nonzero silent reports also leave the incomplete image behind.
            var cleanupNote = request.IsFileBackup
                ? null
                : IncompleteImageCleanup.RemoveIfLeftBehind(
                    result,
                    _engine.LastSilentEngineError,
                    request.DestinationPath,
                    FileExists,
                    DeleteFile).Describe();
            if (cleanupNote is not null)
            {
                _trace?.Invoke("cleanup: " + cleanupNote);
            }

            // Cancellation is checked before the result, so a cancelled run surfaces as
            // OperationCanceledException and not as an engine error.
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfFailedOrRefused(result, fileBackup: request.IsFileBackup, note: cleanupNote);

            if (ConfirmBackupWritten)
            {
                // "Success means the file was written" is measurable: the destination file
                // must exist and carry length.
                var writtenCheck = WrittenBackupCheck.Check(request.DestinationPath, BackupFileLength);
                if (!writtenCheck.IsWritten)
                {
                    // The engine's last silent error text is included, so a zero result that
                    // produced no file still carries the engine's own words.
                    var writtenNote = writtenCheck.Describe(_engine.LastSilentEngineError?.ErrorText);
                    _trace?.Invoke("written check: " + writtenNote);
                    throw new EalRunException(-1073741823, writtenNote);
                }
            }

            // The written file is truth and survives a later verify throw.
            try
            {
                imageWritten?.Invoke();
            }
            catch (Exception ex)
            {
                _trace?.Invoke("imageWritten callback failed: " + ex.Message);
            }

            // The override is read only after the backup and written checks pass, so it can depend
            // on what the run produced.
            var verify = verifyOverride ?? (() => request.VerifyAfterBackup);
            if (verify())
            {
                // Reported right away so the bar jumps to the verify floor and the phase label
                // changes before the engine's first validation callback.
                state.BeginVerifyPhase("Validating");
                sink.Report(new EalProgress
                {
                    PercentComplete = state.Percent,
                    Phase = state.Phase,
                    BytesProcessed = state.Bytes,
                    CurrentItem = state.Item,
                });

                var validationResult = request.IsFileBackup
                    ? _engine.ValidateFileBackup(request.DestinationPath, request.Password)
                    : _engine.ValidateImage(request.DestinationPath, request.Password);

                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfFailedOrRefused(validationResult, fileBackup: request.IsFileBackup);
            }
        }
        finally
        {
            // Callbacks are reset before the semaphore is released, so the next run never starts
            // while this run's handlers are still registered.
            _registrar.ResetAll();
            SingleFlight.Release();
        }
    }

    /// <summary>Runs an image verification, blocking until the engine finishes (or fails).</summary>
    /// <exception cref="EalBusyException">Another operation is already showing progress in this process.</exception>
    public void RunValidate(EalValidateRequest request, IEngineProgressSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sink);

        if (!SingleFlight.Wait(millisecondsTimeout: 0))
        {
            throw new EalBusyException("An imaging operation is already running in this process.");
        }

        using var cancelLink = cancellationToken.Register(static state =>
        {
            var self = (EalCallbackRouter)state!;
            try
            {
                self._engine.AbortCurrentProcessing();
            }
            catch
            {
            }
        }, this);

        var state = new ProgressState(Clock);

        try
        {
            _registrar.ResetAll();
            RegisterValidateCallbacks(sink, cancellationToken, state, request.IsFileBackup);
            RegisterUnattendedQuestionHandlers();
            // A standalone validation owns the whole bar; the Validating label is set before any
            // callback arrives.
            state.BeginImagingPhase(verifyExpected: false);
            state.Phase = "Validating";

            cancellationToken.ThrowIfCancellationRequested();

            var result = request.IsFileBackup
                ? _engine.ValidateFileBackup(request.BackupPath, request.Password)
                : _engine.ValidateImage(request.BackupPath, request.Password);

            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfFailedOrRefused(result, fileBackup: request.IsFileBackup);
        }
        finally
        {
            _registrar.ResetAll();
            SingleFlight.Release();
        }
    }

    /// <summary>Runs a restore, blocking until the engine finishes (or fails).</summary>
    /// <exception cref="EalBusyException">Another operation is already showing progress in this process.</exception>
    public void RunRestore(EalRestoreRequest request, IEngineProgressSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sink);

        if (!SingleFlight.Wait(millisecondsTimeout: 0))
        {
            throw new EalBusyException("An imaging operation is already running in this process.");
        }

        using var cancelLink = cancellationToken.Register(static state =>
        {
            var self = (EalCallbackRouter)state!;
            try
            {
                self._engine.AbortCurrentProcessing();
            }
            catch
            {
            }
        }, this);

        var state = new ProgressState(Clock);

        try
        {
            _registrar.ResetAll();
            RegisterRestoreCallbacks(sink, cancellationToken, state);
            RegisterUnattendedQuestionHandlers();
            state.BeginImagingPhase(verifyExpected: request.VerifyAfterRestore);

            cancellationToken.ThrowIfCancellationRequested();

            // Restore and clone have no written check. Success rests on the result code and on no
            // question having been refused.
            var result = _engine.RestoreImage(request.Linkages, request.ImagePath, request.Password);

            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfFailedOrRefused(result);

            if (request.VerifyAfterRestore)
            {
                state.BeginVerifyPhase("Validating");
                sink.Report(new EalProgress
                {
                    PercentComplete = state.Percent,
                    Phase = state.Phase,
                    BytesProcessed = state.Bytes,
                    CurrentItem = state.Item,
                });

                var validationResult = _engine.ValidateImage(request.ImagePath, request.Password);

                cancellationToken.ThrowIfCancellationRequested();
                ThrowIfFailedOrRefused(validationResult);
            }
        }
        finally
        {
            _registrar.ResetAll();
            SingleFlight.Release();
        }
    }

    /// <summary>Runs a direct disk clone, blocking until the engine finishes (or fails).</summary>
    /// <exception cref="EalBusyException">Another operation is already showing progress in this process.</exception>
    public void RunClone(EalCloneRequest request, IEngineProgressSink sink, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sink);

        if (!SingleFlight.Wait(millisecondsTimeout: 0))
        {
            throw new EalBusyException("An imaging operation is already running in this process.");
        }

        using var cancelLink = cancellationToken.Register(static state =>
        {
            var self = (EalCallbackRouter)state!;
            try
            {
                self._engine.AbortCurrentProcessing();
            }
            catch
            {
            }
        }, this);

        var state = new ProgressState(Clock);

        try
        {
            _registrar.ResetAll();
            RegisterCloneCallbacks(sink, cancellationToken, state);
            RegisterUnattendedQuestionHandlers();

            cancellationToken.ThrowIfCancellationRequested();

            var result = _engine.CloneDrive(request.ImageType, request.Linkages);

            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfFailedOrRefused(result);
        }
        finally
        {
            _registrar.ResetAll();
            SingleFlight.Release();
        }
    }

    /// <summary>Registers the file/folder excludes with the engine (EAL has no dedicated exclude call).</summary>
    /// <remarks>
    /// The list is always cleared first so stale masks from an earlier run cannot leak;
    /// an incremental run registers no excludes of its own.
    /// </remarks>
    private void ApplyImageExclusions(EalBackupRequest request, bool incremental)
    {
        try
        {
            _engine.ClearIgnoredFiles();

            // Clearing comes first so excludes from an earlier full image do not apply to this
            // run, including an incremental one or one with an empty list.
            if (incremental || request.ExcludedPaths is not { Count: > 0 })
            {
                return;
            }

            // Blank entries are skipped instead of being passed to the engine.
            foreach (var path in request.ExcludedPaths ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    _engine.SetIgnoredFile(path);
                }
            }
        }
        catch (Exception ex)
        {
            // Any engine failure here stops the run before the backup starts, with the engine's
            // exception kept as the inner exception.
            throw new InvalidOperationException(
                "The imaging engine did not accept the list of excluded files and folders.", ex);
        }
    }

    private void RegisterUnattendedQuestionHandlers()
    {
        // A refused question records its reason and answers cancel. ThrowIfFailedOrRefused then
        // fails the run even when the engine returns 0.
        void Refuse(EalQuestionSlot slot, string why) =>
            _registrar.SetQuestion(slot, (string show, ref string _) =>
            {
                _refusedQuestion = $"{slot}: {why} ({show})";
                _trace?.Invoke($"question {slot} '{show}' → Cancel: {why}");
                return DiskImageEALStatus.ResultEnum.Cancel;
            });

        // This slot is answered yes while the engine is aborted, so the run stops through the
        // abort and the recorded refusal, not through the answer.
        void RefuseByAbort(EalQuestionSlot slot, string why) =>
            _registrar.SetQuestion(slot, (string show, ref string _) =>
            {
                _refusedQuestion = $"{slot}: {why} ({show})";
                _trace?.Invoke($"question {slot} '{show}' → abort: {why}");
                try
                {
                    _engine.AbortCurrentProcessing();
                }
                catch
                {
                    // No operation in flight to abort; the run still fails on the refused question.
                }
                return DiskImageEALStatus.ResultEnum.Yes;
            });

        void Proceed(EalQuestionSlot slot, string why) =>
            _registrar.SetQuestion(slot, (string show, ref string _) =>
            {
                _trace?.Invoke($"question {slot} '{show}' → proceed: {why}");
                return DiskImageEALStatus.ResultEnum.Yes;
            });

        // Cleared before the handlers are set, so a refusal from an earlier run cannot fail this
        // one.
        _refusedQuestion = null;

        // multi-disk-set completion questions
        Refuse(EalQuestionSlot.ImageFileNotFound,
            "a part of the split image is missing and nobody can locate it unattended");
        Refuse(EalQuestionSlot.ImagePartExists,
            "a part of the split image does not match and nobody can locate it unattended");

        // integrity: content we cannot trust is never answered through
        Refuse(EalQuestionSlot.DataInImageChanged,
            "the image contains changed data (damage or modification)");
        Refuse(EalQuestionSlot.CannotBeReadImageOrPart,
            "the image or one of its parts cannot be read; skipping it would yield an incomplete result");
        Proceed(EalQuestionSlot.CannotBeReadImagePartLastSplit,
            "engine-internal default, as in the app");
        Refuse(EalQuestionSlot.SnapshotCacheOverflow,
            "the snapshot of the source volume overflowed; continuing would store inconsistent data");
        Refuse(EalQuestionSlot.DataProtectionChangedDuringProcessing,
            "the shadow copy was lost mid-backup; a new snapshot would mix data from two points in time");
        Refuse(EalQuestionSlot.IgnoreReadErrorsFromDevice,
            "the source device could not be read; skipping would store the rest of the run as zeros");

        // destructive-confirm: only reached once the caller confirmed overwrite on the chosen
        // disk/partition, which is already past the safety gate
        Proceed(EalQuestionSlot.OverwriteTargetData, "the caller confirmed the target will be overwritten");
        Proceed(EalQuestionSlot.ClearTargetDrive, "the caller confirmed the target disk will be overwritten");
        Proceed(EalQuestionSlot.ClearTargetDriveOnRecoveryPartition, "the caller confirmed the target disk will be overwritten");
        Proceed(EalQuestionSlot.IgnoreSystemReservedBootmgrPartition, "engine-internal default, as in the app");

        // target-capacity: proceeding lets a full destination fail later with a disk-full error
        // instead of stopping here (safe, no data loss).
        Proceed(EalQuestionSlot.InvalidTargetFreeSize,
            "free space could not be measured; a full destination fails later without data loss");
        Proceed(EalQuestionSlot.TargetDeviceFullNonRemovable,
            "the engine's free-space reading can be wrong; a full destination fails later with a disk-full error");
        Proceed(EalQuestionSlot.CreateTargetDriveIdenticalWithSource,
            "the target differs from the source volume; an empty answer restores file-based");
        Refuse(EalQuestionSlot.DefineTargetVolumeSize,
            "the engine asks for a target volume size and nobody can choose one unattended");

        // Dynamic-disk groups: processing one disk alone can mark the group's other disks invalid,
        // so the engine asks; the run is aborted.
        RefuseByAbort(EalQuestionSlot.ProcessOnlyTheSelectedDisk,
            "processing one disk of a dynamic-disk group alone may mark the disk invalid");
    }

    private void ThrowIfFailedOrRefused(int result, bool fileBackup = false, string? note = null)
    {
        // Either a nonzero code or a recorded refusal fails the run. A refusal with result 0 still
        // throws, and the exception carries 0 as its code.
        if (result != 0 || _refusedQuestion is not null)
        {
            // A refused question with result 0 is still a failure — saying "code 0" would be wrong.
            var prefix = DescribeError(fileBackup);
            // The cleanup note is appended after the engine description, so the message says both
            // what failed and what was removed.
            throw new EalRunException(result, note is null ? prefix : prefix + " " + note);
        }
    }

    private string DescribeError(bool fileBackup = false)
    {
        var engine = DescribeEngineError(fileBackup);
        return _refusedQuestion is null
            ? engine
            : "The operation was stopped because the engine asked a question that cannot be answered in an unattended run — "
                + _refusedQuestion + ". " + engine;
    }

    private string DescribeEngineError(bool fileBackup)
    {
        // The engine's error detail is read only after the run's outcome is already decided.
        try
        {
            if (fileBackup)
            {
                if (_engine.HasBackupErrorInformation())
                {
                    var text = _engine.GetBackupErrorInformation();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return Explain(text);
                    }
                }
            }
            else if (_engine.HasImageErrorInformation())
            {
                var text = _engine.GetImageErrorInformation();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return Explain(text);
                }
            }
        }
        catch
        {
            // The detail is diagnostics, not the decision — unreadable detail must not change
            // the outcome the result code has already established.
        }

        // The generic text is used when there is no detail, the detail is blank, or reading it
        // threw.
        return fileBackup
            ? "The file backup engine reported an error."
            : "The imaging engine reported an error.";
    }

    /// <summary>
    /// The EAL's error text plus the decoded name for leading internal codes, so the
    /// operator sees what the word means instead of guessing. Unknown codes pass through
    /// untouched — the quoted text is the complete record.
    /// </summary>
    internal static string Explain(string engineErrorText)
    {
        // Text without a recognised leading code is returned unchanged, without trimming.
        if (!EngineErrorCode.TryParse(engineErrorText, out var code))
        {
            return engineErrorText;
        }

        // Example: the engine text with its parsed code's description appended in parentheses,
        // leaving the original text as the first part.
        return engineErrorText.Trim() + " (" + code.Describe() + ")";
    }

    private void RegisterBackupCallbacks(IEngineProgressSink sink, CancellationToken ct, ProgressState state)
    {
        _registrar.Set(EalCallbackSlot.AllProgress, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: null));

        _registrar.Set(EalCallbackSlot.StartProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Preparing"));

        _registrar.Set(EalCallbackSlot.EndProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Finalizing"));

        _registrar.Set(EalCallbackSlot.ProcessUsedSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Imaging used sectors",
                captureBytes: true, captureDrive: true));

        _registrar.Set(EalCallbackSlot.ProcessForensicSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Imaging (forensic)",
                captureBytes: true, captureDrive: true));

        _registrar.Set(EalCallbackSlot.ProcessRemainingSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Imaging remaining sectors"));

        _registrar.Set(EalCallbackSlot.ProcessSystemSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Imaging system sectors"));

        // The validation slots report speed 0, so a speed left over from writing is not shown
        // during verify.
        _registrar.Set(EalCallbackSlot.ValidateImagefile, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: "Validating", speed: 0));

        _registrar.Set(EalCallbackSlot.ProcessValidatePartitionSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0));

        _registrar.Set(EalCallbackSlot.ProcessValidateSystemSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0));

        // A null phase keeps the current label, so throughput callbacks update speed without
        // changing the phase.
        _registrar.Set(EalCallbackSlot.DataThroughputWriting, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: null, speed: WriteSpeed(status)));
    }

    private void RegisterFileBackupCallbacks(IEngineProgressSink sink, CancellationToken ct, ProgressState state)
    {
        _registrar.Set(EalCallbackSlot.AllProgress, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: null));

        _registrar.Set(EalCallbackSlot.StartProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Preparing"));

        _registrar.Set(EalCallbackSlot.EndProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Finalizing"));
        _registrar.Set(EalCallbackSlot.CreateBackup, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Backing up files", captureFile: true));

        _registrar.Set(EalCallbackSlot.ScanForNamedFilesAndFolders, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Scanning files and folders"));

        _registrar.Set(EalCallbackSlot.ProcessInitializeBackupFile, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Preparing backup file",
                captureFile: true));

        _registrar.Set(EalCallbackSlot.ProcessCurrentFile, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Backing up files"));

        _registrar.Set(EalCallbackSlot.ScanForFileRecordEntries, (status) =>
            Handle(sink, ct, state, status, overallPercent: null,
                phase: "Scanning file records"));

        _registrar.Set(EalCallbackSlot.ReadSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Reading data"));

        _registrar.Set(EalCallbackSlot.ValidateBackupFile, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: "Validating", speed: 0));

        _registrar.Set(EalCallbackSlot.ProcessValidatePartitionSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0, captureBytes: true));

        _registrar.Set(EalCallbackSlot.ProcessValidateSystemSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0, captureBytes: true));

        _registrar.Set(EalCallbackSlot.DataThroughputWriting, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: null, speed: WriteSpeed(status)));
    }

    private void RegisterValidateCallbacks(IEngineProgressSink sink, CancellationToken ct, ProgressState state, bool fileBackup)
    {
        // Only the slot that matches the backup kind is registered, so a file-backup validation is
        // not driven by image validation callbacks.
        var validateSlot = fileBackup ? EalCallbackSlot.ValidateBackupFile : EalCallbackSlot.ValidateImagefile;

        _registrar.Set(EalCallbackSlot.AllProgress, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: "Validating", speed: 0));

        _registrar.Set(validateSlot, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: "Validating", speed: 0));

        _registrar.Set(EalCallbackSlot.StartProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0));

        _registrar.Set(EalCallbackSlot.EndProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Finalizing", speed: 0));

        _registrar.Set(EalCallbackSlot.ProcessValidatePartitionSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0, captureBytes: true));

        _registrar.Set(EalCallbackSlot.ProcessValidateSystemSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Validating", speed: 0, captureBytes: true));
    }

    private void RegisterRestoreCallbacks(IEngineProgressSink sink, CancellationToken ct, ProgressState state)
    {
        _registrar.Set(EalCallbackSlot.AllProgress, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: null));

        _registrar.Set(EalCallbackSlot.StartProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Preparing"));

        _registrar.Set(EalCallbackSlot.EndProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Finalizing"));

        // Restore takes its overall percent from its own slot and its bytes from the same status.
        _registrar.Set(EalCallbackSlot.ProcessImageRestore, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: "Restoring", captureBytes: true));

        _registrar.Set(EalCallbackSlot.DataThroughputWriting, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: null, speed: WriteSpeed(status)));
    }

    private void RegisterCloneCallbacks(IEngineProgressSink sink, CancellationToken ct, ProgressState state)
    {
        _registrar.Set(EalCallbackSlot.AllProgress, (status) =>
            Handle(sink, ct, state, status, overallPercent: status.Status, phase: null));

        _registrar.Set(EalCallbackSlot.StartProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Preparing"));

        _registrar.Set(EalCallbackSlot.EndProcessing, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Finalizing"));

        _registrar.Set(EalCallbackSlot.ProcessUsedSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Cloning",
                captureBytes: true, captureDrive: true));

        _registrar.Set(EalCallbackSlot.ProcessForensicSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Cloning (forensic)",
                captureBytes: true, captureDrive: true));

        _registrar.Set(EalCallbackSlot.ProcessRemainingSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Cloning remaining sectors"));

        _registrar.Set(EalCallbackSlot.ProcessSystemSectors, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: "Cloning system sectors"));

        _registrar.Set(EalCallbackSlot.DataThroughputWriting, (status) =>
            Handle(sink, ct, state, status, overallPercent: null, phase: null, speed: WriteSpeed(status)));
    }

    private static long? WriteSpeed(DiskImageEALStatus status)
    {
        var throughput = status.ThroughputBytesPerSecond;
        // A zero or negative throughput becomes null, and Handle then leaves the last known speed
        // in place instead of showing zero.
        return throughput > 0 ? (long?)throughput : null;
    }

    /// <summary>Common handling: capture current state, mirror into the sink, honour cancellation.</summary>
    private DiskImageEALStatus.ResultEnum Handle(
        IEngineProgressSink sink,
        CancellationToken ct,
        ProgressState state,
        DiskImageEALStatus status,
        double? overallPercent,
        string? phase,
        long? speed = null,
        bool captureBytes = false,
        bool captureDrive = false,
        bool captureFile = false)
    {
        if (ct.IsCancellationRequested)
        {
            // Only the first post-cancel callback re-aborts — an abort issued here on every
            // subsequent callback would queue onto the engine.
            if (state.MarkAbortReissued())
            {
                try
                {
                    _engine.AbortCurrentProcessing();
                }
                catch
                {
                }
            }
            return DiskImageEALStatus.ResultEnum.Cancel;
        }

        // The percent is applied only when the status says it carries overall progress; other
        // callbacks on the same slot leave the bar alone.
        if (overallPercent is { } percent && status.CarriesOverallProgress)
        {
            state.SetOverallFromPhase(percent);
        }

        if (phase is not null)
        {
            state.Phase = phase;
        }

        if (speed is { } speedValue)
        {
            state.Speed = speedValue;
        }

        // Zero or negative byte values are ignored, so they never reset the running part counter.
        if (captureBytes && status.LargeValue > 0)
        {
            state.ReportPartBytes((long)status.LargeValue);
        }

        if (captureDrive && !string.IsNullOrEmpty(status.Variable))
        {
            state.Item = status.Variable;
        }

        if (captureFile && !string.IsNullOrEmpty(status.Variable))
        {
            // The engine names files with forward slashes.
            state.Item = status.Variable.Replace('/', '\\');
        }

        // The trace records exactly what crossed the boundary and how the router interpreted it.
        if (_trace is not null)
        {
            try
            {
                _trace(
                    $"msg={status.Message} global={status.GlobalScope} status={status.Status} " +
                    $"large={status.LargeValue} var='{status.Variable}' " +
                    $"=> pct={state.Percent} phase='{state.Phase}' bytes={state.Bytes} speed={state.Speed} item='{state.Item}'");
            }
            catch
            {
                // Diagnostics must never alter callback delivery.
            }
        }

        try
        {
            // The sink runs on the engine's callback thread, inside the engine call; any exception
            // is swallowed so the callback still returns yes.
            sink.Report(new EalProgress
            {
                PercentComplete = state.Percent,
                Phase = state.Phase,
                BytesProcessed = state.Bytes,
                CurrentItem = state.Item,
                SpeedBytesPerSecond = state.Speed,
                EstimatedRemainingSeconds = state.RemainingSeconds,
            });
        }
        catch
        {
            // Progress is best-effort; a UI failure must not poison the engine callback.
        }

        // Yes tells the engine to continue; cancel is returned only on the cancellation path
        // above.
        return DiskImageEALStatus.ResultEnum.Yes;
    }

    /// <summary>
    /// Per-operation accumulation of engine progress callbacks.
    /// </summary>
    private sealed class ProgressState
    {
        /// <summary>
        /// The imaging share of one combined run's bar: when verification follows, imaging
        /// owns the first 0-60% and verification the last 60-100%.
        /// </summary>
        private const double ImagingShareWithVerify = 60;

        public double Percent;
        public string? Phase;
        public long Bytes;
        public string? Item;
        public long Speed;

        private readonly PhaseRemainingTimeEstimator remaining;
        private int _abortReissued;
        private long lastReading;
        private bool sawReading;

        /// <summary>The current phase's slice of the overall bar; percentages map into it.</summary>
        private double phaseFloor;
        private double phaseCeiling = 100;

        public ProgressState(TimeProvider? clock)
        {
            remaining = new PhaseRemainingTimeEstimator(clock);
        }

        /// <summary>
        /// Null when this phase has nothing to divide by, or while it is too young to know.
        /// </summary>
        public double? RemainingSeconds => remaining.RemainingSeconds;

        /// <summary>
        /// Marks that cancellation has aborted the engine again. The re-issue fires once per run,
        /// from whichever thread happens to call back after cancellation.
        /// </summary>
        /// <returns>True exactly once per run, for the first caller.</returns>
        public bool MarkAbortReissued()
        {
            // Interlocked.Exchange returns the old value, so only the first caller sees 0, even if
            // callbacks arrive on different threads at once.
            return Interlocked.Exchange(ref _abortReissued, 1) == 0;
        }

        /// <summary>The imaging phase owns the whole bar, or its first 0-60% when verify follows.</summary>
        public void BeginImagingPhase(bool verifyExpected)
        {
            phaseFloor = 0;
            phaseCeiling = verifyExpected ? ImagingShareWithVerify : 100;
            remaining.BeginPhase();
        }

        /// <summary>
        /// The verification phase starts at the imaging ceiling (or the bar's current value if
        /// higher) and rides out to 100%.
        /// </summary>
        public void BeginVerifyPhase(string phase)
        {
            // The floor is the higher of 60 and the bar's current value, capped at 100, so the bar
            // never moves backwards. Example: imaging reached 72% with no verify share reserved,
            // so verify maps its 0-100 into 72-100 rather than 60-100.
            phaseFloor = Math.Min(Math.Max(Percent, ImagingShareWithVerify), 100);
            phaseCeiling = 100;
            Phase = phase;
            Speed = 0;
            remaining.BeginPhase();
        }

        public void ReportPartBytes(long reading)
        {
            long delta;
            // When a reading is lower than the previous one, it is counted in full as the start of
            // a new part. Example: readings 100, 400, then 50 add 100, 300 and 50, giving 450
            // bytes.
            if (!sawReading || reading < lastReading)
            {
                // First report, or the part rewound — the engine's counter restarts on the next
                // part, so the new part's own zero is the start.
                delta = reading;
            }
            else
            {
                delta = reading - lastReading;
            }

            sawReading = true;
            lastReading = reading;
            Bytes += delta;
        }

        public void SetOverallFromPhase(double phasePercent)
        {
            // Out-of-range engine values are pinned to 0-100 before mapping, so the bar cannot
            // leave its slice.
            var clamped = Math.Clamp(phasePercent, 0, 100);
            // Maps a phase-local percent into this phase's slice. Example: during imaging with
            // verify expected (floor 0, ceiling 60), a phase report of 50 becomes 30 overall;
            // during verify (floor 60, ceiling 100), 50 becomes 80.
            var mapped = phaseFloor + clamped * (phaseCeiling - phaseFloor) / 100;
            // Percent only ever rises; a later callback reporting a lower phase percent leaves the
            // bar where it is.
            if (mapped > Percent)
            {
                Percent = mapped;
            }

            // Raw, not mapped: the estimator tracks this phase's own 0-100.
            remaining.Report(clamped);
        }
    }
}
