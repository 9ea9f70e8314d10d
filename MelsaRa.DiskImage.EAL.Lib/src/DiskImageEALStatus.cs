namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// One status message of the engine. The thousands of the message number name its module, e.g.
    /// 7003 belongs to the image module 7000.
    /// </summary>
    public class DiskImageEALStatus
    {
        /// <summary>
        /// Answer to the engine; only Success (0) lets it carry on.
        /// </summary>
        public enum ResultEnum
        {
            Success = 0,
            Yes = Success,
            No = 1,
            Cancel = 2,
            Error = 3
        }

        public DiskImageEALStatus()
        {
        }

        public DiskImageEALStatus(ulong message, ulong status, ulong largeValue, string variable, bool globalScope)
        {
            Message = message;
            Status = status;
            LargeValue = largeValue;
            Variable = variable ?? string.Empty;
            GlobalScope = globalScope;
        }

        public ulong Message { get; set; }
        public ulong Status { get; set; }
        public ulong LargeValue { get; set; }
        public string Variable { get; set; }

        /// <summary>
        /// True for the main message of a status call, false for its part message.
        /// </summary>
        public bool GlobalScope { get; set; }

        public ulong ModuleID => Message - Message % 1000;

        /// <summary>
        /// Throughput messages carry the bytes per second in the large value.
        /// </summary>
        public ulong ThroughputBytesPerSecond => LargeValue;

        /// <summary>
        /// Only the main message carries the overall progress; a part message carries the device's.
        /// </summary>
        public bool CarriesOverallProgress => GlobalScope;
    }

    public static class EALBaseModuleMessages
    {
        public const ulong BaseIndex = 1000;
    }

    public static class EALImageModuleMessages
    {
        public const ulong BaseIndex = 7000;
    }

    public static class EALFsiModuleMessages
    {
        public const ulong BaseIndex = 18000;
    }

    public static class EALBackupModuleMessages
    {
        public const ulong BaseIndex = 25000;
    }

    public static class EALSystemModuleMessages
    {
        public const ulong BaseIndex = 21000;
        public const ulong DetectDataCluster = 21001;
        public const ulong ProcessSystemCall = 21002;
        public const ulong FindFiles = 21003;
        public const ulong SearchInDirectory = 21004;
        public const ulong InitializeStorageDisks = 21005;
        public const ulong InitializeOpticalDisks = 21006;
        public const ulong InitializeFloppyDisks = 21007;
        public const ulong InitializeStorageVolumes = 21008;
        public const ulong ProcessCopyFiles = 21009;
        public const ulong UpdateSidRegistry = 21010;
        public const ulong UpdateSidFilesystem = 21011;
        public const ulong CollectCurrentDeviceInfo = 21012;
        public const ulong CollectTargetDeviceInfo = 21013;
        public const ulong SearchForAssumedDevices = 21014;
        public const ulong InstallDetectedDevice = 21015;
        public const ulong InstallDetectedDeviceHardwareID = 21016;
        public const ulong InstallDetectedDeviceDriver = 21017;
    }

    /// <summary>
    /// Messages this wrapper sends itself around an operation; 0 marks an empty message slot.
    /// </summary>
    public static class EALInternalMessages
    {
        public const ulong InvalidMessage = 0;
        public const ulong BaseIndex = 99000;
        public const ulong StartEngine = 99001;
        public const ulong StopEngine = 99002;
    }

    /// <summary>
    /// Error the engine recorded while the operation reported success.
    /// </summary>
    public sealed class SilentEngineError
    {
        public SilentEngineError(string operation, string errorText, DiskImageEAL.EngineErrors engineError, DiskImageEAL.NtStatusErrors ntStatusError)
        {
            Operation = operation;
            ErrorText = errorText;
            EngineError = engineError;
            NtStatusError = ntStatusError;
        }

        public string Operation { get; }
        public string ErrorText { get; }
        public DiskImageEAL.EngineErrors EngineError { get; }
        public DiskImageEAL.NtStatusErrors NtStatusError { get; }
    }

    public class VirtualDiskException : IOException
    {
        public VirtualDiskException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public partial class ErrorHandling
    {
        /// <summary>
        /// Win32 results of connecting a network drive.
        /// </summary>
        public enum ExitCodes : uint
        {
            AccessDenied = 5,
            BadNetName = 67,
            InvalidPassword = 86,
            BadUserName = 2202
        }
    }

    public partial class DiskImageEAL
    {
        /// <summary>
        /// Answer sent to the engine for a status it could not read.
        /// </summary>
        private enum StatusEnum
        {
            CalcelProcessing = DiskImageEALStatus.ResultEnum.Cancel
        }

        /// <summary>
        /// Raised with the kind ("status" or "callback") when a handler throws; the engine then gets
        /// the neutral answer.
        /// </summary>
        public static event Action<string, Exception> CallbackFailed;

        // The delegates handed to the engine are made once and held in Callbacks, so the engine
        // never calls into a collected delegate.
        internal static TFPCommunicateStatus CommunicateStatus => Callbacks.CommunicateStatus ??= param => Guard("status", () => ProcessCommunicateStatus(param), 0);
        internal static TFPCommunicateCallback CommunicateCallback => Callbacks.CommunicateCallback ??= param => Guard("callback", () => ProcessCommunicateCallback(param), ToEngineAnswer(0));

        private static int Guard(string kind, Func<int> handler, int neutral)
        {
            try { return handler(); }
            catch (Exception ex)
            {
                try { CallbackFailed?.Invoke(kind, ex); } catch { }
                return neutral;
            }
        }
    }
}
