/*
 * Asks the user, in a message box with three buttons, whether to restart, shut down or cancel, and
 * turns the answer into an ExitAction. The box has no other effect.
 */
using System.Windows;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.DiskImage.Client.Adapter.EngineAdapter
{
    /// <summary>
    /// In Fortress mode the app is the whole session: closing it ends in a restart or a shutdown.
    /// </summary>
    internal static class FortressModeExit
    {
        /// <summary>
        /// None stands for every answer other than restart or shutdown.
        /// </summary>
        internal enum ExitAction
        {
            None,
            Restart,
            Shutdown
        }

        internal static ExitAction AskUserForRestartOrShutdown()
        {
            // Restart is the default button and Cancel is the cancel button. The shutdown label is
            // reused from the scheduling post-action text.
            var buttons = new MessageBoxEx.MessageBoxButtonOverride
            {
                Button1 = Resources.Properties.Resources.App_FortressModeError_Button_Restart,
                Button2 = Scheduling.Schedule_PostAction_Shutdown,
                Button3 = Tools.Cancel,
                DefaultButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button1,
                CancelButton = MessageBoxEx.MessageBoxButtonOverride.Button.Button3
            };

            (MessageBoxResult answer, _) = MessageBoxEx.Show(Resources.Properties.Resources.MainWindow_CloseApp_Message,
                Resources.Properties.Resources.ApplicationName, buttons, MessageBoxImage.Question);

            // The switch reads OK as Restart and Yes as Shutdown. Any other result gives None, and
            // the second element of the tuple is discarded.
            return answer switch
            {
                MessageBoxResult.OK => ExitAction.Restart,
                MessageBoxResult.Yes => ExitAction.Shutdown,
                _ => ExitAction.None
            };
        }
    }
}
