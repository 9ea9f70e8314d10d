// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): texts of the shared UI.
namespace MelsaRa.Shared.Lib.UI.Properties
{
    public static class Resources
    {
        public static string Button_Cancel => "Cancel";
        public static string Button_Close => "Close";
        public static string Application_DesktopCompositionDisabled => "Desktop composition is disabled; the program uses software rendering.";
    }
}
