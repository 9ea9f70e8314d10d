// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): where a style folder keeps its colour and style dictionaries.
namespace MelsaRa.Shared.Lib.UI.ResDict._Full
{
    public static class ResourceDictionaries
    {
        public enum ThemeLoaded { Default, Light, Dark }

        /// <summary>{folder}/Colors.Light.xaml or Colors.Dark.xaml; Default is the light theme. ResDictSwitch swaps the same files.</summary>
        public static string GetColorsPath(string folder, ThemeLoaded theme)
            => folder.TrimEnd('/') + (theme == ThemeLoaded.Dark ? "/Colors.Dark.xaml" : "/Colors.Light.xaml");

        public static string GetStylesPath(string folder) => folder.TrimEnd('/') + "/Styles.xaml";
    }
}
