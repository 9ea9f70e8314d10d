// Stand-in for the maker's MelsaRa.Shared.Lib (not available): software rendering for WPF where desktop composition fails.
using System;
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Config
{
    public static class DesktopCompositionHelper
    {
        private const int SM_REMOTESESSION = 0x1000;

        private static readonly int[] CompositionFailures =
        {
            unchecked((int)0xC0000005), // access violation in the render thread (DWM)
            unchecked((int)0x88980406), // UCEERR_RENDERTHREADFAILURE
            unchecked((int)0x887A0005), // DXGI_ERROR_DEVICE_REMOVED
            unchecked((int)0x887A0006), // DXGI_ERROR_DEVICE_HUNG
            unchecked((int)0x887A0007)  // DXGI_ERROR_DEVICE_RESET
        };

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        public static bool IsDesktopCompositionException(int hresult) => Array.IndexOf(CompositionFailures, hresult) >= 0;

        /// <summary>Switches WPF in this process to software rendering (RenderOptions.ProcessRenderMode = SoftwareOnly).</summary>
        public static void EnableSoftwareRendering()
        {
            try
            {
                Type options = Type.GetType("System.Windows.Media.RenderOptions, PresentationCore");
                Type mode = Type.GetType("System.Windows.Interop.RenderMode, PresentationCore");
                options?.GetProperty("ProcessRenderMode")?.SetValue(null, Enum.Parse(mode, "SoftwareOnly"));
                Internals.Log?.Info("Rendering switched to software");
            }
            catch (Exception ex)
            {
                Internals.Log?.Warning("Software rendering could not be enabled: " + ex.Message);
            }
        }

        /// <summary>Uses software rendering in a remote session or where desktop composition is off.</summary>
        public static void EnsureRenderingCompatibility()
        {
            try
            {
                bool remote = GetSystemMetrics(SM_REMOTESESSION) != 0;
                bool composition = DwmIsCompositionEnabled(out bool enabled) == 0 && enabled;
                if (remote || !composition)
                    EnableSoftwareRendering();
            }
            catch (Exception ex)
            {
                Internals.Log?.Debug("Rendering check skipped: " + ex.Message);
            }
        }
    }
}
