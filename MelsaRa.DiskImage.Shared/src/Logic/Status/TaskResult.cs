/*
 * Turns the outcome of a disk-image engine call into a serializable result that carries a numeric
 * code, an optional filename and a user-facing error text. The engine-aware constructor stores the
 * result and, only when it is non-zero, reads the NTSTATUS and engine error values from
 * DiskImageEAL and the first available image, backup or storage error text. It then picks one
 * localized message. A cancellation or base-mismatch match wins first. Otherwise the NTSTATUS
 * translation is preferred over the engine translation. When neither value is usable, the raw code
 * or a diagnostic detail is appended. DescribeFailure and ToString only read the fields that this
 * process fills in.
 */
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Network;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    [Serializable]
    public class TaskResult
    {
        /// <summary>
        /// Only Success is compared against Result; InternalError is a named value that the code
        /// here never checks.
        /// </summary>
        public enum ErrorCodes
        {
            Success = 0x0,
            InternalError = -1
        }

        /// <summary>
        /// Derived from Result alone, so a cancelled task whose Result is 0 still counts as
        /// successful; Cancelled is tracked separately.
        /// </summary>
        public bool Success => this.Result == (int)ErrorCodes.Success;
        public bool Cancelled { get; set; } = false;
        public int Result { get; set; }
        public string Filename { get; set; }

        /// <summary>
        /// Localized text built by CheckErrorInformation; it stays null on success and whenever no
        /// translation or detail applies.
        /// </summary>
        public string? ErrorInformation { get; set; }

        /// <summary>
        /// Raw error text from the engine, taken from the first of the image, backup or storage
        /// sources that reports something.
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Both enum values are set only on failure, so null means they were never read, while
        /// INVALID_ERROR_CODE means they were read but carry nothing usable.
        /// </summary>
        public DiskImageEAL.NtStatusErrors? NtStatusError { get; set; } = null;
        public DiskImageEAL.EngineErrors? EngineError { get; set; } = null;

        public bool HasErrorInformation => !string.IsNullOrEmpty(this.ErrorInformation);

        public bool HasErrorCode => !string.IsNullOrEmpty(this.ErrorCode);

        /// <summary>
        /// Compact one-line failure summary for status bar / text output.
        /// Prefers localized ErrorInformation, falls back to raw ErrorCode or Result.
        /// </summary>
        public string DescribeFailure()
        {
            // Fallback order: localized text, then raw engine text, then the number. For example,
            // with no texts and Result -1 this returns "-1".
            if (this.HasErrorInformation) return this.ErrorInformation!;
            if (this.HasErrorCode) return this.ErrorCode!;
            return this.Result.ToString();
        }

        /// <summary>
        /// Parameterless constructor for serialization and manual filling; no error lookup happens,
        /// and Success is true while Result stays 0.
        /// </summary>
        public TaskResult() { }

        public TaskResult(DiskImageEAL diskImageEAL, int result, bool cancelled, string filename)
        {
            // Result must be assigned before CheckErrorInformation runs, because that method gates
            // all work on Success, which reads Result.
            this.Result = result;
            this.Cancelled = cancelled;

            this.Filename = filename;

            CheckErrorInformation(diskImageEAL);

        }

        /// <summary>
        /// Runs once per construction and writes NtStatusError, EngineError, ErrorCode and
        /// ErrorInformation; on success it leaves them all untouched.
        /// </summary>
        private void CheckErrorInformation(DiskImageEAL diskImageEAL)
        {
            if (!Success)
            {
                // These are static calls, so they read the engine's last reported status rather
                // than anything held by the diskImageEAL instance passed in.
                this.NtStatusError = DiskImageEAL.GetNTSTATUS();
                this.EngineError = DiskImageEAL.GetEngineError();

                // The null-conditional calls let a null diskImageEAL leave ErrorCode null while
                // still keeping the status values read above.
                if (diskImageEAL?.HasImageErrorInformation() == true)
                {
                    this.ErrorCode = diskImageEAL.GetImageErrorInformation();
                }
                else if (diskImageEAL?.HasBackupErrorInformation() == true)
                {
                    this.ErrorCode = diskImageEAL.GetBackupErrorInformation();

                }
                else if (diskImageEAL?.HasStorageErrorInformation() == true)
                {
                    this.ErrorCode = diskImageEAL.GetStorageErrorInformation();
                }

                // The cancellation wording is used only when neither status value is usable; if
                // ErrorCode is non-empty, the step at the end still appends the code to this
                // message.
                if (IsUnrecognizedError && EngineErrorCode.IndicatesCancellation(this.ErrorCode))
                {
                    this.ErrorInformation = Errors.ENGINE_ERROR_PROCESSING_CANCELED;
                }
                else
                {
                    // A base-mismatch text takes priority over every status translation.
                    string? mappedBaseMissing = DescribeBaseNotMatchingThisComputer(this.ErrorCode);
                    if (mappedBaseMissing != null)
                    {
                        this.ErrorInformation = mappedBaseMissing;
                        // Returning here skips the code/diagnostic append below; the mapped line
                        // already carries the reported code.
                        return;
                    }

                    // The NTSTATUS translation is preferred whenever both values are usable; the
                    // engine error is consulted only if NTSTATUS is null or INVALID_ERROR_CODE.
                    if (this.NtStatusError != null && this.NtStatusError != DiskImageEAL.NtStatusErrors.INVALID_ERROR_CODE)
                    {
                        this.ErrorInformation = TranslateNtStatusError;
                    }
                    else if (this.EngineError != null && this.EngineError != DiskImageEAL.EngineErrors.INVALID_ERROR_CODE)
                    {
                        this.ErrorInformation = TranslateEngineError;
                    }
                    else
                    {
                        // Both values are unusable at this point. A non-null NtStatusError can
                        // only be INVALID_ERROR_CODE, which yields its own resource line. If it is
                        // null and ErrorCode exists, TranslateEngineError yields null when
                        // EngineError is null, or the invalid-code line.
                        if (this.NtStatusError != null)
                        {
                            this.ErrorInformation = TranslateNtStatusError;
                        }
                        else if (this.ErrorCode != null)
                        {
                            this.ErrorInformation = TranslateEngineError;
                        }
                    }
                }

                // When no status value identifies the failure, the raw engine text is appended,
                // for example "<unknown text> (<label> code)" when nothing was translated, or
                // "<existing text> (<label> code)" otherwise.
                if (HasErrorCode && IsUnrecognizedError)
                {
                    string detail = $"({Errors.TASKRESULT_ERROR_CODE_LABEL} {this.ErrorCode!})";
                    this.ErrorInformation = string.IsNullOrEmpty(this.ErrorInformation)
                        ? (Errors.NTSTATUS_ERROR_UNKNOWN + " " + detail)
                        : (this.ErrorInformation + " " + detail);
                }
                else if (!HasErrorCode && IsUnrecognizedError && !Success)
                {
                    string diagnostic = BuildDiagnosticDetail();
                    if (!string.IsNullOrEmpty(diagnostic))
                    {
                        this.ErrorInformation = string.IsNullOrEmpty(this.ErrorInformation)
                            ? (Errors.NTSTATUS_ERROR_UNKNOWN + " " + diagnostic)
                            : (this.ErrorInformation + " " + diagnostic);
                    }
                }
            }
        }

        /// <summary>
        /// Localized user-facing line when the engine error text reports that the base does not match this computer; otherwise null.
        /// </summary>
        public static string? DescribeBaseNotMatchingThisComputer(string? engineErrorText)
        {
            // Any text whose leading part does not parse as an engine error code yields null,
            // which includes null or unparseable input.
            if (!MelsaRa.DiskImage.EngineAdapter.EngineErrorCode.TryParseLeading(engineErrorText, out MelsaRa.DiskImage.EngineAdapter.EngineErrorCode code))
            {
                return null;
            }

            // A parsed code that does not report the base mismatch also yields null, and the
            // caller then moves on to the status translations.
            if (!code.IsBaseNotMatchingThisComputer)
            {
                return null;
            }

            // Echo the code as the engine reported it.
            string reportedCode = engineErrorText!.Trim().Split(new[] { ' ', '\t' }, 2, System.StringSplitOptions.RemoveEmptyEntries)[0];
            // The ! on engineErrorText is backed by the successful parse above. The reported token
            // is the first space- or tab-separated word of the trimmed text, so "X  more words"
            // gives "X".
            string baseName = Errors.ENGINE_ERROR_BASE_NOT_MATCHING_COMPUTER;
            return $"{baseName} " + $"({Errors.TASKRESULT_ERROR_CODE_LABEL} {reportedCode})";
        }

        /// <summary>
        /// True when each status value is either absent or INVALID_ERROR_CODE, meaning neither can
        /// be translated into a specific message. It drives the cancellation check and both append
        /// branches.
        /// </summary>
        private bool IsUnrecognizedError =>
            (this.NtStatusError == null || this.NtStatusError == DiskImageEAL.NtStatusErrors.INVALID_ERROR_CODE)
            && (this.EngineError == null || this.EngineError == DiskImageEAL.EngineErrors.INVALID_ERROR_CODE);

        /// <summary>
        /// Lists each available number in decimal and as 8-digit hex. For example, NtStatusError
        /// with value 5 and Result -1 give "(&lt;label&gt; NtStatus=5 (0x00000005), Result=-1)". A
        /// negative value prints as hex two's complement, so -1 becomes FFFFFFFF.
        /// </summary>
        private string BuildDiagnosticDetail()
        {
            var parts = new List<string>();
            if (this.NtStatusError != null)
                parts.Add($"NtStatus={(int)this.NtStatusError} (0x{(int)this.NtStatusError:X8})");
            if (this.EngineError != null)
                parts.Add($"Engine={(int)this.EngineError} (0x{(int)this.EngineError:X8})");
            if (this.Result != (int)ErrorCodes.Success)
                parts.Add($"Result={this.Result}");

            // An empty list returns an empty string, which makes the caller skip the append
            // entirely.
            if (parts.Count == 0)
                return string.Empty;

            // The parts are joined with ", " inside one parenthesized group prefixed by the code
            // label resource.
            return $"({Errors.TASKRESULT_ERROR_CODE_LABEL} {string.Join(", ", parts)})";
        }

        /// <summary>
        /// Log-style dump; parts are added only when present, and the status enums print by their
        /// member names.
        /// </summary>
        public override string ToString()
        {
            string tmp = string.Empty;

            tmp = "TaskResult: " + this.Result.ToString();
            if (this.Filename != null)
            {
                tmp = tmp + " - Filename: '" + this.Filename + "'";
            }
            // ErrorCode is printed only together with ErrorInformation, so a raw code with no
            // localized text does not appear here.
            if (this.HasErrorInformation)
            {
                tmp = tmp + " - ErrorCode: " + this.ErrorCode;
                tmp = tmp + " - ErrorInformation: " + this.ErrorInformation;
            }
            if (this.NtStatusError != null)
            {
                tmp = tmp + " - NtStatus: " + this.NtStatusError.ToString();
            }
            if (this.EngineError != null)
            {
                tmp = tmp + " - EngineError: " + this.EngineError.ToString();
            }
            return tmp;
        }


        /// <summary>
        /// Returns null only when no NTSTATUS was read. Every other value yields a resource string.
        /// </summary>
        private string? TranslateNtStatusError
        {
            get
            {
                if (this.NtStatusError == null)
                {
                    return null;
                }

                // Known members map one-to-one to Errors resource lines. INVALID_ERROR_CODE has
                // its own line instead of the generic unknown text.
                switch (this.NtStatusError)
                {
                    case DiskImageEAL.NtStatusErrors.INVALID_ERROR_CODE:
                        return Errors.NTSTATUS_INVALID_ERROR_CODE;
                    case DiskImageEAL.NtStatusErrors.ERROR_NEED_CREDENTIALS:
                        return Errors.NTSTATUS_ERROR_NEED_CREDENTIALS;
                    case DiskImageEAL.NtStatusErrors.ERROR_ACCESS_DENIED:
                        return Errors.NTSTATUS_ERROR_ACCESS_DENIED;
                    case DiskImageEAL.NtStatusErrors.ERROR_LOGON_FAILURE:
                        return Errors.NTSTATUS_ERROR_LOGON_FAILURE;
                    case DiskImageEAL.NtStatusErrors.ERROR_ACCOUNT_RESTRICTION:
                        return Errors.NTSTATUS_ERROR_ACCOUNT_RESTRICTION;
                    case DiskImageEAL.NtStatusErrors.ERROR_INVALID_LOGON_HOURS:
                        return Errors.NTSTATUS_ERROR_INVALID_LOGON_HOURS;
                    case DiskImageEAL.NtStatusErrors.ERROR_PASSWORD_EXPIRED:
                        return Errors.NTSTATUS_ERROR_PASSWORD_EXPIRED;
                    case DiskImageEAL.NtStatusErrors.ERROR_INVALID_KEYWORD_PARAMETER:
                        return Errors.NTSTATUS_ERROR_INVALID_KEYWORD_PARAMETER;
                    case DiskImageEAL.NtStatusErrors.ERROR_ACCOUNT_DISABLED:
                        return Errors.NTSTATUS_ERROR_ACCOUNT_DISABLED;
                    case DiskImageEAL.NtStatusErrors.ERROR_ACCOUNT_LOCKED_OUT:
                        return Errors.NTSTATUS_ERROR_ACCOUNT_LOCKED_OUT;
                    case DiskImageEAL.NtStatusErrors.ERROR_OBJECT_NAME:
                        return Errors.NTSTATUS_ERROR_OBJECT_NAME;
                    case DiskImageEAL.NtStatusErrors.ERROR_OBJECT_PATH:
                        return Errors.NTSTATUS_ERROR_OBJECT_PATH;
                    case DiskImageEAL.NtStatusErrors.ERROR_OBJECT_COLLISION:
                        return Errors.NTSTATUS_ERROR_OBJECT_COLLISION;
                    case DiskImageEAL.NtStatusErrors.ERROR_DISK_FULL:
                        return Errors.NTSTATUS_ERROR_DISK_FULL;
                    case DiskImageEAL.NtStatusErrors.ERROR_SERVICE_BUSY:
                        return Errors.NTSTATUS_ERROR_SERVICE_BUSY;
                    case DiskImageEAL.NtStatusErrors.ERROR_MAIL_NOT_EXPECTED_ANSWER:
                        return Errors.NTSTATUS_ERROR_MAIL_NOT_EXPECTED_ANSWER;
                        // For unlisted values, the integer is offered to SmbErrorMapper, and the
                        // generic unknown text is returned if it has no message.
                        default:
                        if (this.NtStatusError != null && this.NtStatusError != DiskImageEAL.NtStatusErrors.INVALID_ERROR_CODE)
                        {
                            string? smb = SmbErrorMapper.GetFriendlyMessage((int)this.NtStatusError);
                            if (smb != null) return smb;
                        }
                        return Errors.NTSTATUS_ERROR_UNKNOWN;

                }
            }
        }

        /// <summary>
        /// Mirrors TranslateNtStatusError for engine errors: null when nothing was read, and a
        /// resource string otherwise.
        /// </summary>
        private string? TranslateEngineError
        {
            get
            {
                if (this.EngineError == null)
                {
                    return null;
                }

                // Each listed engine error maps to the Errors resource line of the same name, and
                // INVALID_ERROR_CODE has its own line.
                switch (this.EngineError)
                {
                    case DiskImageEAL.EngineErrors.INVALID_ERROR_CODE:
                        return Errors.ENGINE_INVALID_ERROR_CODE;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INTERNAL:
                        return Errors.ENGINE_ERROR_INTERNAL;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_NEED_DATA:
                        return Errors.ENGINE_ERROR_NEED_DATA;
                    case DiskImageEAL.EngineErrors.ERROR_NOT_ENOUGH_MEMORY:
                        return Errors.ENGINE_ERROR_NOT_ENOUGH_MEMORY;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_DEVICE_OPEN:
                        return Errors.ENGINE_ERROR_DEVICE_OPEN;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_VOLUME_LOCK:
                        return Errors.ENGINE_ERROR_VOLUME_LOCK;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_DRIVELAYOUT_INVALID:
                        return Errors.ENGINE_ERROR_DRIVELAYOUT_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_DISKTYPE_INVALID:
                        return Errors.ENGINE_ERROR_DISKTYPE_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_OS_INVALID:
                        return Errors.ENGINE_ERROR_OS_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_INVALID:
                        return Errors.ENGINE_ERROR_IMAGEFILE_INVALID;
                    case DiskImageEAL.EngineErrors.ERROR_INVALID_KEYWORD_PARAMETER:
                        return Errors.ENGINE_ERROR_INVALID_KEYWORD_PARAMETER;
                    case DiskImageEAL.EngineErrors.ERROR_PASSWORD_INVALID:
                        return Errors.ENGINE_ERROR_PASSWORD_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_SOURCE:
                        return Errors.ENGINE_ERROR_IMAGEFILE_SOURCE;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_TARGET:
                        return Errors.ENGINE_ERROR_IMAGEFILE_TARGET;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_IMAGEFILE_MOUNT:
                        return Errors.ENGINE_ERROR_IMAGEFILE_MOUNT;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INVALID_BACKUP_CHAIN:
                        return Errors.ENGINE_ERROR_INVALID_BACKUP_CHAIN;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_TARGET_PREPARE:
                        return Errors.ENGINE_ERROR_TARGET_PREPARE;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_TARGET_SIZE:
                        return Errors.ENGINE_ERROR_TARGET_SIZE;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_SPLITFILE_INVALID:
                        return Errors.ENGINE_ERROR_SPLITFILE_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_NESTED_MOUNT:
                        return Errors.ENGINE_ERROR_NESTED_MOUNT;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_SCRIPTFILE_INVALID:
                        return Errors.ENGINE_ERROR_SCRIPTFILE_INVALID;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_CONVERSION:
                        return Errors.ENGINE_ERROR_CONVERSION;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INVALID_ENCRYPTION:
                        return Errors.ENGINE_ERROR_INVALID_ENCRYPTION;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INVALID_COMPRESSION:
                        return Errors.ENGINE_ERROR_INVALID_COMPRESSION;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INVALID_CHECKSUM:
                        return Errors.ENGINE_ERROR_INVALID_CHECKSUM;
                    case DiskImageEAL.EngineErrors.ENGINE_ERROR_INVALID_DEVICE:
                        return Errors.ENGINE_ERROR_INVALID_DEVICE;
                    case DiskImageEAL.EngineErrors.ERROR_APP_EDITION:
                        return Errors.ENGINE_ERROR_APP_EDITION;
                    case DiskImageEAL.EngineErrors.ERROR_SERVICE_BUSY:
                        return Errors.ENGINE_ERROR_SERVICE_BUSY;
                    case DiskImageEAL.EngineErrors.ERROR_MAIL_NOT_EXPECTED_ANSWER:
                        return Errors.ENGINE_ERROR_MAIL_NOT_EXPECTED_ANSWER;
                    case DiskImageEAL.EngineErrors.ERROR_VERSION_RESTORE_RESTRICTIONS_CONFLICT:
                        return Errors.ENGINE_ERROR_VERSION_RESTORE_RESTRICTIONS_CONFLICT;
                    case DiskImageEAL.EngineErrors.ERROR_JOB_PRE_PROCESSING:
                        return Errors.ENGINE_ERROR_JOB_PRE_PROCESSING;
                    case DiskImageEAL.EngineErrors.ERROR_JOB_POST_PROCESSING:
                        return Errors.ENGINE_ERROR_JOB_POST_PROCESSING;
                    case DiskImageEAL.EngineErrors.ERROR_NEED_CREDENTIALS:
                        return Errors.ENGINE_ERROR_NEED_CREDENTIALS;
                        case DiskImageEAL.EngineErrors.ERROR_INVALID_IMAGE_PATH:
                        return Errors.ENGINE_ERROR_INVALID_IMAGE_PATH;
                    // Unlisted engine values also go through SmbErrorMapper by integer value
                    // before falling back to the generic engine-unknown text.
                    default:
                        if (this.EngineError != null && this.EngineError != DiskImageEAL.EngineErrors.INVALID_ERROR_CODE)
                        {
                            string? smb = SmbErrorMapper.GetFriendlyMessage((int)this.EngineError);
                            if (smb != null) return smb;
                        }
                        return Errors.ENGINE_ERROR_UNKNOWN;
                }


            }
        }
    }
}
