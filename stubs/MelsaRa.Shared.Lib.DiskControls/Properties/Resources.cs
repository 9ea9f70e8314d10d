// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): texts of the disk controls.
namespace MelsaRa.Shared.Lib.DiskControls.Properties
{
    public static class Resources
    {
        public static string FileRestoreSelection_Unselect => "Clear selection";
    }
}
