using Microsoft.Win32;

using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;


using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskImage.Shared.Logic;

/// <summary>
/// Collects best-effort diagnostics for virtual-disk engine mount and unmount failures.
/// Everything here is supplementary: each probe is guarded and a failure is recorded in
/// the returned text instead of propagating, so diagnostics can never fail a mount or
/// suppress the failure dialogs.
/// </summary>
public static class MountFailureDiagnostics
{
    /// <summary>
    /// Win32 error 1072 – ERROR_SERVICE_MARKED_FOR_DELETE.
    /// Windows has not yet finished removing the previously stopped VD service instance,
    /// so a fresh create/start is rejected until the service database entry is gone.
    /// </summary>
    public const int ErrorServiceMarkedForDelete = 1072;

    public sealed class Details
    {
        /// <summary>Single line appended to the application log ("Mount diagnostics: ...").</summary>
        public string LogText { get; init; } = string.Empty;

        /// <summary>
        /// One line for the dialog's diagnostics field: the failure classification,
        /// dangling volumes, raw engine codes. Empty when nothing could be collected.
        /// </summary>
        public string TechnicalSummary { get; init; } = string.Empty;

        /// <summary>
        /// Plain-language reason for the dialog, or null when the generic dialog text stands.
        /// </summary>
        public string? UserHint { get; init; }
    }

    /// <summary>
    /// Called after a mount has already failed; requestedDriveLetter may be null or empty, which
    /// skips the drive-letter probe.
    /// </summary>
    public static Details Collect(DiskImageEAL eal, string? requestedDriveLetter)
    {
        var log = new List<string>();
        var summary = new List<string>();

        // Runs first so a parsed engine code can set the hint before the drive-letter and
        // automount checks, which only fill userHint when it is still null.
        var engineErrorText = CollectEngineError(eal, log, summary);

        var userHint = KnownUserHintForEngineError(engineErrorText, unmounting: false);
        // Windows' wording is kept only as a fallback; it is applied last so a drive-letter
        // conflict or automount hint still takes precedence over it.
        var systemMessage = userHint is null ? SystemMessageForEngineError(engineErrorText) : null;

        var letter = ParseDriveLetter(requestedDriveLetter);
        if (letter is not null)
        {
            // A letter that already resolves to an NT device means the engine could not take it,
            // e.g. "F: -> \Device\HarddiskVolume12".
            var device = ResolveDosDevice(letter.Value);
            if (device is not null)
            {
                log.Add($"driveLetter={letter}: already bound to '{device}'");
                summary.Add($"{letter}: -> {device}");

                // The engine error already describes the failure when it parses; only describe the
                // conflict directly when nothing better is available.
                userHint ??= string.Format(
                    MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_DriveLetterInUse, $"{letter}:");
            }
            else
            {
                log.Add($"driveLetter={letter}: free");
            }
        }

        // Both values are null when the key or value is missing or unreadable, and null never
        // counts as disabling automount.
        var noAutoMount = ReadDword(@"SYSTEM\CurrentControlSet\Services\mountmgr", "NoAutoMount");
        var sanPolicy = ReadDword(@"SYSTEM\CurrentControlSet\Services\partmgr\Parameters", "SanPolicy");
        log.Add("noAutoMount=" + Describe(noAutoMount) + ", sanPolicy=" + DescribeSanPolicy(sanPolicy));

        var autoMountDisabled = noAutoMount == 1;
        // Only policies above OnlineAll (1) leave new disks offline; null and unknown non-positive
        // values do not.
        var sanPolicyHoldsNewDisksOffline = sanPolicy is > 1;

        // Only suggest these flags when no better reason is available.
        if (userHint is null && (autoMountDisabled || sanPolicyHoldsNewDisksOffline))
        {
            var settings = new List<string>();
            if (autoMountDisabled)
                settings.Add("automount=disabled");
            if (sanPolicyHoldsNewDisksOffline)
                settings.Add("SAN policy=" + DescribeSanPolicy(sanPolicy));

            userHint = string.Format(
                MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_VolumesNotBroughtOnline,
                string.Join(", ", settings));
        }

        var logText = string.Join(", ", log);
        // Logged as an error because this runs only after a mount has failed.
        Logging.Internals.Log?.Error("Mount diagnostics: " + logText);

        return new Details
        {
            LogText = logText,
            UserHint = userHint ?? systemMessage,
            TechnicalSummary = string.Join(" | ", summary),
        };
    }

    /// <summary>
    /// Returns the engine error description, or null when no information is available.
    /// </summary>
    private static string? CollectEngineError(DiskImageEAL? eal, List<string> log, List<string> summary)
    {
        // Each probe has its own try so a failure in the numeric codes still lets the free-form
        // text be collected, and the reverse.
        try
        {
            var engineError = DiskImageEAL.GetEngineError();
            var ntStatus = DiskImageEAL.GetNTSTATUS();
            log.Add($"engineError={engineError}, ntStatus={ntStatus}");

            var pair = SummarizeEngineErrorPair(engineError, ntStatus);
            if (pair is not null)
                summary.Add(pair);
        }
        catch (System.Exception ex)
        {
            log.Add($"engine error unavailable ({ex.GetType().Name})");
        }

        try
        {
            // Only the first non-blank text is returned; blank text falls through to null, so no
            // hint is derived from it.
            if (eal is not null && eal.HasImageErrorInformation())
            {
                var info = eal.GetImageErrorInformation();
                if (!string.IsNullOrWhiteSpace(info))
                {
                    log.Add($"info='{info}'");
                    // The parsed code is logged separately so the log keeps both the raw text and
                    // its decoded meaning.
                    if (EngineErrorCode.TryParseLeading(info, out var code))
                        log.Add($"({code.Describe()})");

                    summary.Add(SummarizeEngineErrorText(info));
                    return info;
                }
            }
        }
        catch (System.Exception ex)
        {
            log.Add($"engine error information unavailable ({ex.GetType().Name})");
        }

        return null;
    }

    /// <summary>
    /// <paramref name="engineError"/>/<paramref name="ntStatus"/>,
    /// or null when the engine reported no numbers of its own.
    /// </summary>
    public static string? SummarizeEngineErrorPair(DiskImageEAL.EngineErrors engineError, DiskImageEAL.NtStatusErrors ntStatus)
    {
        // -1 means "no information"; it would only add noise to a single-line summary.
        if (engineError == DiskImageEAL.EngineErrors.INVALID_ERROR_CODE
            && ntStatus == DiskImageEAL.NtStatusErrors.INVALID_ERROR_CODE)
            return null;

        // Either value alone can still be informative, so the pair is kept unless both are
        // unavailable.
        return $"{engineError}/{ntStatus}";
    }

    /// <summary>
    /// Renders the engine's free-form error as one line for the dialog's diagnostics field,
    /// with the Win32 error number appended when one can be parsed from it.
    /// </summary>
    public static string SummarizeEngineErrorText(string engineErrorText)
    {
        var text = engineErrorText.Trim();
        // A leading code with no Win32 mapping leaves the text unchanged.
        if (EngineErrorCode.TryParseLeading(text, out var code) && code.Win32Error is { } win32)
            return $"{text} (Win32 error {win32})";

        return text;
    }

    /// <summary>
    /// Plain-language dialog text that names the failure instead of the bare engine error,
    /// or null when the code is not recognized.
    /// </summary>
    public static string? KnownUserHintForEngineError(string? engineErrorText, bool unmounting)
    {
        return EngineErrorCode.TryParseLeading(engineErrorText, out var code) && code.Win32Error is { } win32
            ? KnownUserHintForWin32Error(win32, unmounting)
            : null;
    }

    public static string? KnownUserHintForWin32Error(int win32Error, bool unmounting)
    {
        // Only the pending-removal error has its own wording; mount and unmount need different
        // text because the user's next step differs.
        return win32Error == ErrorServiceMarkedForDelete
            ? unmounting
                ? MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_DriverPendingRemoval
                : MelsaRa.DiskImage.Resources.Properties.Resources.MountImageDialog_Msg_DriverPendingRemoval
            : null;
    }

    /// <summary>
    /// Windows' own wording for the engine's Win32 error ("The system cannot find the path
    /// specified"), usually more understandable than "(Win32 error 3)", or null when Win32
    /// has nothing for the code or unknown codes.
    /// </summary>
    public static string? SystemMessageForEngineError(string? engineErrorText)
    {
        return EngineErrorCode.TryParseLeading(engineErrorText, out var code) && code.Win32Error is { } win32
            ? SystemMessageForWin32Error(win32)
            : null;
    }

    /// <summary>Null for 0 or codes Win32 has no text for.</summary>
    public static string? SystemMessageForWin32Error(int win32Error)
    {
        // Zero is success, so there is no failure message to show.
        if (win32Error == 0)
            return null;

        var text = new Win32Exception(win32Error).Message.Trim();
        // Win32Exception yields an "Unknown error" text for codes the system has no message for;
        // that adds nothing over the raw number.
        return !string.IsNullOrEmpty(text) && !text.StartsWith("Unknown error", System.StringComparison.Ordinal)
            ? text
            : null;
    }

    /// <summary>
    /// Diagnostics for an unmount failure: only the engine's error and the returned status;
    /// none of the mount probes apply.
    /// </summary>
    public static Details CollectUnmount(DiskImageEAL eal, uint status)
    {
        var log = new List<string>();
        var summary = new List<string>();

        var engineErrorText = CollectEngineError(eal, log, summary);

        // Fixed eight hex digits with the invariant culture keep the status comparable across
        // logs, e.g. 3221225473 becomes "0xC0000001".
        var statusText = "0x" + status.ToString("X8", CultureInfo.InvariantCulture);
        log.Add("status=" + statusText);
        summary.Add(statusText);

        var logText = string.Join(", ", log);
        // Warning rather than error, in contrast to the mount path.
        Logging.Internals.Log?.Warning("Unmount diagnostics: " + logText);

        return new Details
        {
            LogText = logText,
            UserHint = KnownUserHintForEngineError(engineErrorText, unmounting: true) ?? SystemMessageForEngineError(engineErrorText),
            TechnicalSummary = string.Join(" | ", summary),
        };
    }

    /// <summary>
    /// Parses a drive selection such as "F:" or "F:\" into its normalized letter ('F'),
    /// or <c>null</c> when the first character is not a letter or the selection is empty.
    /// </summary>
    private static char? ParseDriveLetter(string? requestedDriveLetter)
    {
        if (string.IsNullOrWhiteSpace(requestedDriveLetter))
            return null;

        // Only the first character counts, so "f:\" and "F" both give 'F'.
        var c = char.ToUpperInvariant(requestedDriveLetter.Trim()[0]);
        return c is >= 'A' and <= 'Z' ? c : null;
    }

    /// <summary>
    /// Returns the NT target of a DOS drive letter ("\Device\HarddiskVolume12") or
    /// <c>null</c> if the letter is unused. Read-only, never mutates the letter.
    /// </summary>
    private static string? ResolveDosDevice(char letter)
    {
        try
        {
            var target = new StringBuilder(1024);
            // QueryDosDevice returns 0 both for an unbound letter and for a call failure; both are
            // treated as "free".
            var length = QueryDosDevice(letter + ":", target, target.Capacity);

            if (length == 0)
                return null;

            var result = target.ToString();
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }
        catch (System.Exception ex)
        {
            Logging.Internals.Log?.Warning($"Mount diagnostics: QueryDosDevice('{letter}:') failed: {ex.Message}");
            return null;
        }
    }

    private static int? ReadDword(string keyPath, string valueName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            // A value stored as another registry type than DWORD becomes null through the as-cast,
            // the same as unset.
            return key?.GetValue(valueName) as int?;
        }
        catch (System.Exception ex)
        {
            Logging.Internals.Log?.Warning($"Mount diagnostics: reading {keyPath}\\{valueName} failed: {ex.Message}");
            return null;
        }
    }

    private static string Describe(int? value)
    {
        return value is null ? "(not set)" : value.Value.ToString();
    }

    private static string DescribeSanPolicy(int? sanPolicy)
    {
        return sanPolicy switch
        {
            null => "(not set)",
            1 => "OnlineAll",
            2 => "OfflineShared",
            3 => "OfflineAll",
            4 => "OfflineInternal",
            var p => p.Value.ToString(),
        };
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(string deviceName, StringBuilder targetPath, int maxLength);
}
