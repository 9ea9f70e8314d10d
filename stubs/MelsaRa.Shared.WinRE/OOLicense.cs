// Stand-in for the maker's MelsaRa.Shared.WinRE (not available): one licence entry as ooregman.cfg and the licence window carry it.
namespace MelsaRa.Shared.WinRE
{
    public struct OOLicense
    {
        public string Product;
        public string Version;
        public string SubKey;
        public string Company;
        public string SerialNo;
        public string User;

        /// <summary>Set by the licence check when the licence is a time-limited one.</summary>
        public bool TimeLimited;
    }
}
