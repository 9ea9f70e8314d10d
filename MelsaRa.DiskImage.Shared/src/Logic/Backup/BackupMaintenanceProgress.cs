using System;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Progress snapshot for a backup-maintenance pass.
/// Progress is reported as discrete steps plus a fractional estimate for the item currently running.
/// </summary>
public sealed class BackupMaintenanceProgress
{
    /// <summary>1-based index of the step currently running.</summary>
    public int CurrentStep { get; init; }

    /// <summary>Total number of steps this pass plans to run.</summary>
    public int TotalSteps { get; init; }

    /// <summary>Human-readable description of the step and its current item (e.g. an image file name).</summary>
    public string? CurrentItem { get; init; }

    /// <summary>Fractional progress within the current step, 0..1.</summary>
    public double ItemPercent { get; init; }

    /// <summary>Overall progress across the whole pass, 0..1.</summary>
    public double Percent
    {
        get
        {
            // With zero or negative TotalSteps the result is 0, which also avoids dividing by
            // zero.
            if (TotalSteps <= 0)
            {
                return 0;
            }

            double fraction = ItemPercent < 0 ? 0 : ItemPercent > 1 ? 1 : ItemPercent;
            // Steps before the current one count as complete. For example, step 3 of 4 at 0.5
            // gives (2 + 0.5) / 4 = 0.625.
            double completed = (CurrentStep - 1) + fraction;
            // Clamped so that a CurrentStep of 0 or one beyond TotalSteps still yields a value in
            // 0..1.
            return Math.Max(0, Math.Min(1, completed / TotalSteps));
        }
    }
}
