// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): clipboard copy with retries.
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class ClipboardEx
    {
        /// <summary>Copies text; another process may hold the clipboard briefly, so it tries a few times. Throws when it stays locked.</summary>
        public static void CopyTo(string text, bool keepAfterExit)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text ?? string.Empty, keepAfterExit);
                    return;
                }
                catch (COMException) when (attempt < 4)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
