using System;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Support;

/// <summary>
/// The trial sales gate. Actions that need a license funnel here; in trial mode the
/// standard upsell is shown instead of running them.
/// </summary>
internal static class TrialGate
{
    /// <summary>
    /// True when the caller must stop for the buy prompt: trial mode, with the upsell
    /// dialog already shown. See <see cref="RunOrPromptBuy"/> for the callback form.
    /// </summary>
    public static bool BlockedInTrial()
    {
        if (!SharedConfig.IsTrial)
        {
            return false;
        }
        // Shown modally, so the caller resumes only after the dialog closes.
        PremiumDialog.Create().ShowDialog();
        return true;
    }

    /// <summary>
    /// Runs the action only outside trial mode; in trial the upsell is shown and the action is
    /// skipped.
    /// </summary>
    public static void RunOrPromptBuy(Action action)
    {
        if (BlockedInTrial())
        {
            return;
        }
        action();
    }
}
