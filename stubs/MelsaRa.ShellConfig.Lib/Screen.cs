// Stand-in for the maker's MelsaRa.ShellConfig.Lib (not available): the primary display's mode, set to the largest one it offers (user32).
using System.Runtime.InteropServices;

namespace MelsaRa.ShellConfig.Lib
{
    public class Screen : Base
    {
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int DISP_CHANGE_SUCCESSFUL = 0;
        private const int DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int ChangeDisplaySettingsW(ref DEVMODE devMode, int flags);

        private DEVMODE current, optimal;

        public bool OptimalSettings { get; private set; }

        public string CurrentResolution => Describe(current);

        public string OptimalResolution => Describe(optimal);

        protected override void Read()
        {
            current = NewMode();
            EnumDisplaySettingsW(null, ENUM_CURRENT_SETTINGS, ref current);
            optimal = current;
            var mode = NewMode();
            for (int i = 0; EnumDisplaySettingsW(null, i, ref mode); i++)
            {
                if ((long)mode.dmPelsWidth * mode.dmPelsHeight > (long)optimal.dmPelsWidth * optimal.dmPelsHeight
                    || ((long)mode.dmPelsWidth * mode.dmPelsHeight == (long)optimal.dmPelsWidth * optimal.dmPelsHeight && mode.dmBitsPerPel > optimal.dmBitsPerPel))
                    optimal = mode;
            }
            OptimalSettings = optimal.dmPelsWidth == current.dmPelsWidth && optimal.dmPelsHeight == current.dmPelsHeight && optimal.dmBitsPerPel == current.dmBitsPerPel;
        }

        /// <summary>Switches the display to the largest mode it offers.</summary>
        public override bool Automate()
        {
            if (OptimalSettings || optimal.dmPelsWidth == 0)
                return false;
            var mode = optimal;
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_BITSPERPEL;
            if (ChangeDisplaySettingsW(ref mode, 0) != DISP_CHANGE_SUCCESSFUL)
                return false;
            current = optimal;
            OptimalSettings = true;
            return true;
        }

        private static DEVMODE NewMode() => new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

        private static string Describe(DEVMODE mode) => $"{mode.dmPelsWidth} x {mode.dmPelsHeight}, {mode.dmBitsPerPel} bit";
    }
}
