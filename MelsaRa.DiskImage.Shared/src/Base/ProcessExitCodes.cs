namespace MelsaRa.DiskImage.Shared.Base
{
    /// <summary>
    /// Exit statuses of the helper programs the app starts, as POSIX statuses (low byte of the exit code).
    /// </summary>
    public static class ProcessExitCodes
    {
        public const int SUCCESS = 0;

        // ERROR_CANCELLED (1223), of which a POSIX status keeps the low byte.
        public const int CANCELLED = 1223 & 0xFF;
    }
}
