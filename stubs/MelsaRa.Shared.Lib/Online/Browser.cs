// Stand-in for the maker's MelsaRa.Shared.Lib (not available): opening web pages in the default browser.
using System;
using System.Diagnostics;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Online
{
    public static class Browser
    {
        public static bool OpenURI(string uri)
        {
            try
            {
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Browser could not open " + uri, ex);
                return false;
            }
        }
    }
}
