// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): what a settings row may ask of its dialog.
namespace MelsaRa.Shared.Lib.UI.Dialogs
{
    public interface ISettingsDialogHost
    {
        /// <summary>Re-reads every row's value, enabled and visible state.</summary>
        void Refresh();
    }
}
