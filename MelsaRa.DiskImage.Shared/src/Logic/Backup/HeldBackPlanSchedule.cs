using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>
/// Keeps a held-back plan's service task: a schedule is installed by the commit of
/// the plan it wakes, so turning the backup off while its preferences were still being
/// applied produced a service that runs nothing the user asked for.
/// </summary>
public static class HeldBackPlanSchedule
{
    /// <summary>
    /// Removes the schedule from a plan the user turned off while its settings were still
    /// being applied: the commit installed the service task before the turn-off
    /// could break the job. Kept when the plan was saved, or turned on, or never scheduled —
    /// nothing was installed over it, and <c>DeleteTask</c> says so on its own.
    /// </summary>
    public static bool Withdraw(BackupSet plan, IEnumerable<BackupSet>? savedPlans)
    {
        // A plan found among the saved ones, or one with no schedule, is left untouched; a null
        // saved list counts as nothing saved.
        if (plan.Schedule is null || (savedPlans is not null && savedPlans.Any(saved => saved.ID == plan.ID)))
        {
            return false;
        }

        Internals.Log?.Info($"HeldBackPlanSchedule: plan {plan.ID} was committed but never saved; removing its service schedule");
        // The service is not woken for the removal.
        plan.Schedule.DeleteTask(false);
        return true;
    }
}
