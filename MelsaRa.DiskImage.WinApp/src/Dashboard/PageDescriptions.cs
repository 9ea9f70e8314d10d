/*
 * Picks one localized sentence per dashboard page to describe the user's current protection state.
 * Most page methods gather fresh facts through Facts, which reads backup sets, destination
 * reachability and recovery setup and hands them to ProtectionFactsEvaluator. Each method then
 * walks an ordered chain of checks in which the first matching condition decides the text. The
 * full-system-restore and recovery pages query RecoveryStateService directly instead, and clone
 * and tools return fixed text. Nothing is cached, so every call re-evaluates the current state.
 */
using System.Globalization;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// The contextual descriptions for each page, derived from the facts that
/// <see cref="ProtectionFactsEvaluator"/> evaluates.
/// </summary>
internal static class PageDescriptions
{
    /// <summary>
    /// Checks run from most to least basic, so the earliest problem is the one reported. For
    /// example, with no definitions at all that is what the text says even if the destination is
    /// also unreachable. Staleness is mentioned only once every other condition passes.
    /// </summary>
    public static string ForHome()
    {
        ProtectionFacts facts = Facts();

        if (!facts.HasAnyBackupDefinition) return Resources.PageDesc_Home_NoBackups;
        if (!facts.HasAnyBackup) return Resources.PageDesc_Home_NothingRunYet;
        if (facts.DestinationUnreachable) return Resources.PageDesc_Home_DestinationUnreachable;
        if (facts.LastRunFailed) return Resources.PageDesc_Home_LastRunFailed;
        if (!facts.AnyBackupAccessible) return Resources.PageDesc_Home_BackupsUnavailable;
        if (!facts.SystemCovered) return Resources.PageDesc_Home_SystemNotCovered;
        if (!facts.HasEnabledSchedule) return Resources.PageDesc_Home_NoSchedule;
        if (!facts.HasRecoveryMedia) return Resources.PageDesc_Home_NoRecoveryMedia;
        // The stale resource holds a placeholder filled with the day count in the user's current
        // culture; with 9 days, 9 is substituted into that text.
        if (facts.IsStale)
            return string.Format(CultureInfo.CurrentCulture, Resources.PageDesc_Home_Stale, facts.DaysSinceLastBackup);

        return Resources.PageDesc_Home_Protected;
    }

    /// <summary>
    /// Same order as the home page, but without the accessibility, system coverage and recovery
    /// media checks, which this page does not report.
    /// </summary>
    public static string ForBackup()
    {
        ProtectionFacts facts = Facts();

        if (!facts.HasAnyBackupDefinition) return Resources.PageDesc_Backup_NoBackups;
        if (!facts.HasAnyBackup) return Resources.PageDesc_Backup_NothingRunYet;
        if (facts.DestinationUnreachable) return Resources.PageDesc_Backup_DestinationUnreachable;
        if (facts.LastRunFailed) return Resources.PageDesc_Backup_LastRunFailed;
        if (!facts.HasEnabledSchedule) return Resources.PageDesc_Backup_NoSchedule;
        if (facts.IsStale)
            return string.Format(CultureInfo.CurrentCulture, Resources.PageDesc_Backup_Stale, facts.DaysSinceLastBackup);

        return Resources.PageDesc_Backup_Ready;
    }

    public static string ForRestore()
    {
        ProtectionFacts facts = Facts();

        // Definitions are not checked here, so with no backup made the nothing-to-restore text is
        // shown whether or not any definition exists.
        if (!facts.HasAnyBackup) return Resources.PageDesc_Restore_Nothing;
        if (!facts.AnyBackupAccessible) return Resources.PageDesc_Restore_Unavailable;
        if (!facts.SystemCovered) return Resources.PageDesc_Restore_SystemNotCovered;
        if (!facts.HasRecoveryMedia) return Resources.PageDesc_Restore_NoRecoveryMedia;

        return Resources.PageDesc_Restore_Ready;
    }

    public static string ForFullSystemRestore()
    {
        // Running inside either recovery environment outranks every other state, so the main
        // window and media are not consulted then.
        if (SharedConfig.IsFortressMode || SharedConfig.IsBlueCon)
            return Resources.PageDesc_RestoreFullSystem_InRecovery;

        // The null-conditional call with == true treats a missing main window like one that cannot
        // restart, which falls through to the media check.
        if (MainWindow.Instance?.CanRestartIntoRecovery() == true)
            return Resources.PageDesc_RestoreFullSystem_Ready;

        var state = new RecoveryStateService().GetStartupMediaState();
        return state.IsConfigured
            ? Resources.PageDesc_RestoreFullSystem_MediaOnly
            : Resources.PageDesc_RestoreFullSystem_None;
    }

    public static string ForRecovery()
    {
        var service = new RecoveryStateService();
        FortressModeState fortress = service.GetFortressModeState();
        StartupMediaState media = service.GetStartupMediaState();
        bool fortressConfigured = fortress.IsConfigured;
        bool mediaConfigured = media.IsConfigured;

        // An update recommendation counts only for a recovery option that is configured, and it
        // outranks the messages about which options exist.
        if ((fortressConfigured && fortress.UpdateRecommended) ||
            (mediaConfigured && media.UpdateRecommended))
            return Resources.PageDesc_Recovery_UpdateRecommended;

        if (fortressConfigured && mediaConfigured) return Resources.PageDesc_Recovery_Both;
        if (fortressConfigured) return Resources.PageDesc_Recovery_FortressOnly;
        if (mediaConfigured) return Resources.PageDesc_Recovery_MediaOnly;
        return Resources.PageDesc_Recovery_None;
    }

    public static string ForClone() => Resources.PageDesc_Clone_Ready;

    public static string ForReports()
    {
        ProtectionFacts facts = Facts();
        return facts.HasAnyBackup ? Resources.PageDesc_Reports_Ready : Resources.PageDesc_Reports_Empty;
    }

    public static string ForTools() => Resources.PageDesc_Tools_Ready;

    private static ProtectionFacts Facts()
    {
        // With simulation on, the evaluator gets null sets, and both recovery flags stay false
        // because no service is created and == true turns the null result into false.
        BackupSetCollection? backupSets = SharedConfig.SimulateNoBackups
            ? null
            : SharedConfig.GlobalSettings?.BackupSets;

        // The destination comes from the same sets, so a null sets value is also passed through
        // these two calls.
        string? destination = DashboardControl.GetPrimaryDestinationFolder(backupSets);
        bool destinationUnreachable = !DashboardControl.IsDestinationReachable(destination);

        var recoveryService = SharedConfig.SimulateNoBackups ? null : new RecoveryStateService();
        bool fortressConfigured = recoveryService?.GetFortressModeState().IsConfigured == true;
        bool startupMediaConfigured = recoveryService?.GetStartupMediaState().IsConfigured == true;

        return ProtectionFactsEvaluator.Evaluate(
            backupSets,
            fortressConfigured,
            startupMediaConfigured,
            destinationUnreachable);
    }
}
