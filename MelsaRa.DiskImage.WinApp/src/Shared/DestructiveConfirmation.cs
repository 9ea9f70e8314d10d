using System.Windows;


namespace MelsaRa.DiskImage.WinApp.UI.Shared;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// Destructive action confirmation. Makes the "No" button both the default
/// and the cancel button, so a stray Enter cannot trigger a wipe/erase/rebuild.
/// </summary>
internal static class DestructiveConfirmation
{
    /// <summary>
    /// Returns true only when the dialog result is Yes; closing the dialog, Escape, Enter on the
    /// default or any other result counts as a refusal.
    /// </summary>
    public static bool Confirm(string message, string caption, MessageBoxImage icon = MessageBoxImage.Warning)
    {
        var buttonOverride = new global::MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride
        {
            // Button1 is left unset, so only the Yes and No slots are shown.
            Button2 = Resources.Button_Yes,
            Button3 = Resources.Button_No,
            DefaultButton = global::MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride.Button.NO,
            CancelButton = global::MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.MessageBoxButtonOverride.Button.NO
        };

        var (messageBoxResult, _) = global::MelsaRa.Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
            message, caption, buttonOverride, icon, false, false);

        // The second tuple value is discarded.
        return messageBoxResult == MessageBoxResult.Yes;
    }
}
