// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): status tones and symbols of the shared controls.
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public enum PillTone { Neutral, Success, Ok, Warning, Warn, Error, Failure, Muted, Brand }

    public enum InfoPanelStatus { Blue, Orange, Red, Green }

    public enum StatusCardSymbol { None, Ok, Good, VeryGood, Shield, Partial, Info, Information, Warning, Alert, Error, Unknown }

    public enum ProtectionSymbol { None, VeryGood, Good, Warning, Error, Unknown }

    public enum ProtectionRowTone { Ok, Warning, Error, Muted }

    public enum ProtectionBadge { Check, Exclamation, Minus, Wave }

    internal static class ToneBrushes
    {
        private static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public static readonly Brush Green = Frozen(0x1E, 0x8E, 0x3E);
        public static readonly Brush Orange = Frozen(0xC7, 0x7C, 0x02);
        public static readonly Brush Red = Frozen(0xC4, 0x2B, 0x1C);
        public static readonly Brush Blue = Frozen(0x00, 0x5F, 0xB8);
        public static readonly Brush Gray = Frozen(0x6E, 0x6E, 0x6E);

        public static Brush For(PillTone tone) => tone switch
        {
            PillTone.Success or PillTone.Ok => Green,
            PillTone.Warning or PillTone.Warn => Orange,
            PillTone.Error or PillTone.Failure => Red,
            PillTone.Brand => Blue,
            _ => Gray
        };

        public static Brush For(InfoPanelStatus status) => status switch
        {
            InfoPanelStatus.Red => Red,
            InfoPanelStatus.Orange => Orange,
            InfoPanelStatus.Green => Green,
            _ => Blue
        };
    }
}
