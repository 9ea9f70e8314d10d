// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): the maker's download service for
// WinRE images cannot be had, so no URL is known and the caller takes the system's own winre.wim.
namespace MelsaRa.Shared.WinRE.Support
{
    public static class UUPApi
    {
        /// <summary>The download URL of the WinRE image for a Windows build; null when none is known.</summary>
        public static string GetWinREurl(string build) => null;
    }
}
