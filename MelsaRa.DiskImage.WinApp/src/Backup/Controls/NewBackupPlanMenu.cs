using MelsaRa.DiskImage.Shared.Logic.Backup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Controls
{
    using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

    /// <summary>
    /// <see cref="ContextMenu"/> that drops below the New Backup Plan button so the
    /// user picks the new plan's scope (Entire PC / Drives & Partitions / Files). The selected
    /// scope is handed to the callback as a <see cref="BackupScope"/>.
    /// </summary>
    internal static class NewBackupPlanMenu
    {
        /// <summary>
        /// Shows the menu anchored to <paramref name="anchor"/> (the New Backup Plan button) and
        /// invokes <paramref name="choose"/> with the selected <see cref="BackupScope"/> when
        /// the user picks one. No selection (menu dismissed by clicking elsewhere) calls nothing.
        /// </summary>
        public static void Show(UIElement anchor, System.Action<BackupScope> choose)
        {
            // The menu is built fresh on every call, so each open gets its own rows and click
            // handlers and nothing is shared between openings.
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(Item(Resources.Nav_EntirePC, BackupScope.Computer, choose));
            menu.Items.Add(Item(Resources.Nav_DrivesPartitions, BackupScope.Drives, choose));
            menu.Items.Add(Item(Resources.Nav_Files, BackupScope.Files, choose));
            // With no anchor the placement is left at its default, and the menu opens wherever the
            // context menu would normally appear.
            if (anchor != null) { menu.PlacementTarget = anchor; menu.Placement = PlacementMode.Bottom; }
            menu.IsOpen = true;
        }

        /// <summary>Builds one menu row whose click invokes <paramref name="choose"/> with <paramref name="scope"/>.</summary>
        private static MenuItem Item(string header, BackupScope scope, System.Action<BackupScope> choose)
        {
            MenuItem item = new MenuItem();
            item.Header = header;
            // Each handler captures its own scope value, so a row always reports the scope it was
            // built with.
            item.Click += ((_, _) => choose(scope));
            return item;
        }
    }
}
