// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): shows the wait cursor while in scope.
using System;
using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public class WaitCursor : IDisposable
    {
        private readonly Cursor _previous;
        private bool _disposed;

        public WaitCursor()
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            Mouse.OverrideCursor = _previous;
        }
    }
}
