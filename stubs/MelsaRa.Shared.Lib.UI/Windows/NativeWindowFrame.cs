// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): windows keep the native Windows frame.
namespace MelsaRa.Shared.Lib.UI.Windows
{
    public static class NativeWindowFrame
    {
        public static void Enable() { }
    }
}
