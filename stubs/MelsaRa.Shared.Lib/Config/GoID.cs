// Stand-in for the maker's MelsaRa.Shared.Lib (not available): the product's web pages, reached through numbered redirect IDs.
using System;
using MelsaRa.Shared.Lib.Base.Online;

namespace MelsaRa.Shared.Lib.Base.Config
{
    public static class GoID
    {
        public enum Page
        {
            HomePage = 0,
            BuyNow = 1,
            Help = 2,
            LiveUpdateMoreInfo = 3
        }

        private const string RedirectUri = "https://www.melsara.com/goid/";

        private static int _baseId;

        public static void SetBaseID(int baseId) => _baseId = baseId;

        private static string GetUri(Page page, string query = null)
            => $"{RedirectUri}?id={_baseId + (int)page}" + (string.IsNullOrEmpty(query) ? string.Empty : "&" + query);

        public static bool Open(Page page) => Browser.OpenURI(GetUri(page));

        /// <summary>Opens the help topic; the filter narrows the help search when given.</summary>
        public static bool OpenHelpID(int helpId, string filter)
            => Browser.OpenURI(GetUri(Page.Help, "help=" + helpId + (string.IsNullOrEmpty(filter) ? string.Empty : "&filter=" + Uri.EscapeDataString(filter))));

        public static bool OpenLiveUpdateMoreInfoID(Version newVersion)
            => Browser.OpenURI(GetUri(Page.LiveUpdateMoreInfo, "version=" + Uri.EscapeDataString(newVersion?.ToString() ?? string.Empty)));
    }
}
