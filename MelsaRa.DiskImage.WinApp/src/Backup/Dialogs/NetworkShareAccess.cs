using MelsaRa.DiskImage.Shared.Logic.Network;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// Prompts for UNC share credentials when a path is not reachable, so the user can interactively
/// authenticate instead of hitting a bare “directory not found” when the session is
/// not yet authenticated against the file server.
/// </summary>
public static class NetworkShareAccess
{
    /// <summary>
    /// Ensures <paramref name="path"/> is accessible. Local paths (and UNC paths that are
    /// already accessible) pass through immediately. For an inaccessible UNC path the
    /// user is prompted for credentials using <see cref="NetworkCredentialsDialog"/>.
    /// </summary>
    /// <returns>true if the path is accessible afterwards, false if the user cancelled.</returns>
    public static bool EnsureAccessibleWithPrompt(string path, Window? owner = null)
    {
        if (!NetworkCredentialManager.IsUncPath(path))
        {
            return true;
        }

        if (NetworkShareConnector.EnsureShareAccessible(path))
        {
            return true;
        }

        string? uncShareRoot = NetworkCredentialManager.GetUncShareRoot(path);
        if (uncShareRoot == null)
        {
            // A path counted as UNC that yields no share root cannot be prompted for, so it passes
            // through and access fails later wherever it is used.
            return true;
        }

        Logging.Internals.Log?.Info($"Network share not accessible, prompting for credentials: {uncShareRoot}");

        NetworkCredentialsDialog dialog = new(uncShareRoot);

        if (owner != null)
        {
            dialog.Owner = owner;
        }
        else
        {
            // Without an owner the dialog has no window to centre over, so it centres on the
            // screen.
            dialog.CenterScreen();
        }

        if (dialog.ShowDialog() != true)
        {
            Logging.Internals.Log?.Info($"User cancelled network credentials dialog for: {uncShareRoot}");
            return false;
        }

        // The dialog returns true after saving even when its connect attempt failed, so access is
        // checked again here.
        if (NetworkShareConnector.IsShareAccessible(uncShareRoot))
        {
            return true;
        }

        Logging.Internals.Log?.Error($"Network authentication failed for: {uncShareRoot}");
        MessageBoxEx.Show(
            string.Format(Resources.MainWindow_NetworkAuthFailed, uncShareRoot),
            Resources.MainWindow_NetworkAuthFailed_Title,
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        // Returns false both on cancel and on failed authentication; only the failure shows a
        // message.
        return false;
    }
}
