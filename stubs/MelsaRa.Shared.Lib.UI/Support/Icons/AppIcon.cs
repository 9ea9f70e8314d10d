// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): application icon and tray status overlays.
using System;
using System.Windows.Media;

namespace MelsaRa.Shared.Lib.UI.Support.Icons
{
    public static class AppIcon
    {
        /// <summary>Loads the icon at the pack or file URI; null when it cannot be read.</summary>
        public static ImageSource GetIcon(string uri) => MelsaRa.Shared.Lib.Base.Config.ImageConvert.PathToBitmapFrame(uri);
    }

    public static class StatusOverlays
    {
        private static Uri Overlay(string name) => new Uri($"pack://application:,,,/MelsaRa.Shared.Lib.UI;component/Support/Icons/StatusOverlays/{name}.png", UriKind.Absolute);

        public static Uri Scheduled => Overlay("scheduled");
        public static Uri Watching => Overlay("watching");
        public static Uri Starting => Overlay("starting");
        public static Uri Running => Overlay("running");
        public static Uri Paused => Overlay("paused");
        public static Uri Success => Overlay("success");
        public static Uri Warning => Overlay("warning");
        public static Uri Error => Overlay("error");
    }
}
