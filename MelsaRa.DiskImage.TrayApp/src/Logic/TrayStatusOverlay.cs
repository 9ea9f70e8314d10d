using System;

using MelsaRa.Shared.Lib.UI.Support.Icons;

namespace MelsaRa.DiskImage.TrayApp.Logic
{
    /// <summary>
    /// Maps the tray’s <see cref="TrayStatus"/> to a status-overlay icon
    /// (<c>Shared.Lib.UI/Support/Icons/StatusOverlays</c>), or null when the status has no
    /// distinct overlay (no backup configured yet — the base icon already reads “not set up”).
    /// </summary>
    public static class TrayStatusOverlay
    {
        /// <summary>The overlay URI for a status, or null when there's nothing distinct to show.</summary>
        public static Uri? For(TrayStatus status) => status switch
        {
            TrayStatus.Scheduled => StatusOverlays.Scheduled,         // trigger active, nothing running yet
            TrayStatus.Watching => StatusOverlays.Watching,         // armed for file-driven runs (ad-hoc / per-save), nothing running yet
            TrayStatus.Starting => StatusOverlays.Starting,
            TrayStatus.Running => StatusOverlays.Running,
            TrayStatus.Waiting => StatusOverlays.Paused,           // waiting on a prompt
            TrayStatus.ServiceUnavailable => StatusOverlays.Paused,           // service down
            TrayStatus.Success => StatusOverlays.Success,
            TrayStatus.Warning => StatusOverlays.Warning,
            TrayStatus.Error => StatusOverlays.Error,
            _ => null,
        };
    }
}
