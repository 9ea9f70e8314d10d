namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    /// <summary>
    /// The service-start cancel window: between entering a service start and its result check,
    /// the user may cancel the pending start. Thread-safe — the start runs on a worker, the
    /// cancel click on the window thread. Pure: no services, mockable.
    /// </summary>
    public sealed class ServiceStartCancelGate
    {
        private readonly object _sync = new();
        private bool _starting;
        private bool _cancelRequested;

        /// <summary>True between <see cref="BeginStart"/> and <see cref="EndStart"/>.</summary>
        public bool IsStarting
        {
            get
            {
                lock (_sync)
                {
                    return _starting;
                }
            }
        }

        /// <summary>True when a start is pending and the user chose to cancel it.</summary>
        public bool IsCancelRequested
        {
            get
            {
                lock (_sync)
                {
                    // A cancel request counts only while a start is pending. A flag left over from
                    // an ended window is never reported.
                    return _starting && _cancelRequested;
                }
            }
        }

        /// <summary>Enters the start window with no cancel pending.</summary>
        public void BeginStart()
        {
            lock (_sync)
            {
                _starting = true;
                // Each new window clears any earlier cancel request, so an old click cannot cancel
                // a new start.
                _cancelRequested = false;
            }
        }

        /// <summary>Requests the cancel; false outside a start window (nothing to cancel).</summary>
        public bool TryRequestCancel()
        {
            lock (_sync)
            {
                // A click outside the window is refused, so it cannot arm a cancel for a later
                // start.
                if (!_starting)
                {
                    return false;
                }

                _cancelRequested = true;
                return true;
            }
        }

        /// <summary>Leaves the start window; true when the start ended by user cancel.</summary>
        public bool EndStart()
        {
            lock (_sync)
            {
                // The outcome is read and both flags are reset under one lock, so a cancel racing
                // with the end is either counted or refused, never lost between the two steps.
                var cancelled = _starting && _cancelRequested;
                _starting = false;
                _cancelRequested = false;
                return cancelled;
            }
        }
    }
}
