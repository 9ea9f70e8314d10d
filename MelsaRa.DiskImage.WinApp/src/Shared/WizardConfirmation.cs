/*
 * Wraps the shared destructive-action confirmation with fixed resource messages for starting a
 * clone, a drive restore or a whole-PC restore, each returning the result of
 * DestructiveConfirmation.Confirm under the common title with a warning icon.
 */
using P = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    internal static class WizardConfirmation
    {
        public static bool ConfirmStartClone() => Show(P.Confirm_StartClone_Message, System.Windows.MessageBoxImage.Warning);
        public static bool ConfirmStartRestoreDrives() => Show(P.Confirm_StartRestore_Drives_Message, System.Windows.MessageBoxImage.Warning);
        public static bool ConfirmStartRestorePC() => Show(P.Confirm_StartRestore_PC_Message, System.Windows.MessageBoxImage.Warning);

        private static bool Show(string message, System.Windows.MessageBoxImage icon) => Shared.DestructiveConfirmation.Confirm(message, P.Confirm_Title, icon);
    }
}
