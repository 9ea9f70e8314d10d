namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// Gate for showing the GUI's finished result view from the real service status.
    /// </summary>
    public static class ServiceRunDisplayGate
    {
        /// <summary>
        /// True when it is time to apply a service-owned status: never while an operation is
        /// running, and for an unacknowledged result only when the user initiated the display.
        /// </summary>
        public static bool MayShowNow(bool operationRunning, bool resultUnacknowledged, bool userInitiated) =>
            !operationRunning && (userInitiated || !resultUnacknowledged);
    }
}
