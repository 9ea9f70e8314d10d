using System.Globalization;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// The error code the engine reports for a failure, cancellation included: an NTSTATUS
/// (a Win32 error wrapped as 0xC007xxxx, or a kernel status), the module and file packed into
/// one field, the source line, and the engine's internal error code.
/// </summary>
public readonly struct EngineErrorCode
{
    /// <summary>
    /// Two kernel statuses and one internal code all mean cancellation; IsCancellation accepts any
    /// of them.
    /// </summary>
    internal const uint StatusRequestAborted = 0xC0000240;
    internal const uint StatusCancelled = 0xC0000120;
    internal const int EngineProcessingCanceled = 105;

    // A disk a change backup builds on could not be found on this computer.
    internal const int ModuleImaging = 7, FileImagePreProcess = 20;
    /// <summary>
    /// Either internal code under imaging module 7, file 20 means the base disk could not be
    /// matched on this computer.
    /// </summary>
    internal const int EngineErrorDetectStorageObjects = 727, EngineErrorDoubleDiscSignature = 521;

    /// <summary>The upper half of an NTSTATUS that wraps a Win32 error code.</summary>
    internal const uint NtStatusWin32Facility = 0xC0070000;

    public uint NtStatus { get; }
    public int Module { get; }
    public int File { get; }
    public int Line { get; }

    /// <summary>The engine's internal error code for the failure.</summary>
    public int InternalCode { get; }

    private EngineErrorCode(uint ntStatus, uint moduleAndFile, uint line, uint internalCode)
    {
        NtStatus = ntStatus;
        // The high 16 bits hold the module and the low 16 the file, so 0x00070014 gives module 7,
        // file 20.
        Module = (int)(moduleAndFile >> 16);
        File = (int)(moduleAndFile & 0xffff);
        // Field values above int.MaxValue turn negative in these casts rather than throwing.
        Line = (int)line;
        InternalCode = (int)internalCode;
    }

    /// <summary>Whether the code means the operation was cancelled -- any of the three forms the engine uses.</summary>
    public bool IsCancellation =>
        NtStatus == StatusRequestAborted || NtStatus == StatusCancelled || InternalCode == EngineProcessingCanceled;

    /// <summary>The engine could not find a disk the base of a change backup was recorded on.</summary>
    public bool IsBaseNotMatchingThisComputer =>
        Module == ModuleImaging && File == FileImagePreProcess &&
        (InternalCode == EngineErrorDetectStorageObjects || InternalCode == EngineErrorDoubleDiscSignature);

    /// <summary>
    /// The Win32 error the NTSTATUS wraps, or null when it wraps none.
    /// </summary>
    public int? Win32Error =>
        (NtStatus & 0xffff0000u) == NtStatusWin32Facility ? (int)NtStatus & 0xffff : null;

    /// <summary>
    /// Parses a code written as four dot-separated hexadecimal fields. Returns false for
    /// anything else.
    /// </summary>
    public static bool TryParse(string? errorCode, out EngineErrorCode result)
    {
        result = default;

        // A null code is treated as empty text, which splits into one part and fails the count
        // check.
        string[] parts = (errorCode ?? string.Empty).Trim().Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        var values = new uint[4];
        for (int i = 0; i < parts.Length; i++)
        {
            // Each field is hex without a "0x" prefix, so "C0000120" parses and "0xC0000120" does
            // not.
            if (!uint.TryParse(parts[i], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }

        // Set only after all four fields parse, so a failed parse leaves result at its default.
        result = new EngineErrorCode(values[0], values[1], values[2], values[3]);
        return true;
    }

    /// <summary>
    /// Parses the code that opens a status line -- the text up to the first white space.
    /// False when the line does not start with one.
    /// </summary>
    public static bool TryParseLeading(string? text, out EngineErrorCode result)
    {
        // Leading white space is skipped, so an indented status line still yields its code.
        string trimmed = (text ?? string.Empty).TrimStart();
        int end = 0;
        while (end < trimmed.Length && !char.IsWhiteSpace(trimmed[end]))
        {
            end++;
        }

        // An empty or all-blank line gives an empty token, which TryParse rejects.
        return TryParse(trimmed[..end], out result);
    }

    /// <summary>
    /// Whether an error code text means the operation was cancelled.
    /// </summary>
    public static bool IndicatesCancellation(string? errorCode)
    {
        return TryParse(errorCode, out EngineErrorCode code) && code.IsCancellation;
    }

    /// <summary>
    /// One line for the operator and the log: module, file, line, internal code and NTSTATUS,
    /// the Win32 error when there is one, and what a known condition means.
    /// </summary>
    public string Describe()
    {
        // Invariant culture keeps the log line the same whatever the machine's locale.
        string described = string.Create(CultureInfo.InvariantCulture,
            $"engine module {Module}, file {File}, line {Line}, error {InternalCode}, NTSTATUS 0x{NtStatus:X8}");

        if (Win32Error is int code)
        {
            described += string.Create(CultureInfo.InvariantCulture, $" (Win32 error {code})");
        }

        // The base-mismatch explanation returns early, taking precedence over the cancellation
        // note.
        if (IsBaseNotMatchingThisComputer)
        {
            return described + ": a disk or partition recorded in the version this change backup " +
                "builds on was not found on this computer as it was recorded (it was removed, replaced, " +
                "recreated or changed, for example by a Windows update), so the change backup cannot build on it";
        }

        return IsCancellation ? $"{described}: the operation was cancelled" : described;
    }
}
