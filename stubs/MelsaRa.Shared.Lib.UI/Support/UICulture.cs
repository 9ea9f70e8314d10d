// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): sets the UI language of the process.
using System.Globalization;
using System.Threading;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class UICulture
    {
        public sealed class LangCode
        {
            public CultureInfo CurrentUICulture { get; internal set; } = CultureInfo.CurrentUICulture;
        }

        public static LangCode CurrentLangCode { get; } = new LangCode();

        /// <summary>Applies the culture name (e.g. "de-DE"); an unknown or empty name falls back to fallbackCulture, else stays as is.</summary>
        public static void SetCurrentCulture(string culture, string fallbackCulture = null)
        {
            CultureInfo info = TryGet(culture) ?? TryGet(fallbackCulture);
            if (info == null)
                return;
            Thread.CurrentThread.CurrentUICulture = info;
            Thread.CurrentThread.CurrentCulture = info;
            CultureInfo.DefaultThreadCurrentUICulture = info;
            CultureInfo.DefaultThreadCurrentCulture = info;
            CurrentLangCode.CurrentUICulture = info;
        }

        private static CultureInfo TryGet(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;
            try
            {
                return CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}
