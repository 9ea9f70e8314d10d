namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;

/// <summary>
/// Conversions between retention settings and the history options shown by the wizard and Settings.
/// </summary>
public static class HistoryChoices
{
    /// <summary>The option the wizard preselects and Settings offers as its recommendation.</summary>
    public const HistoryChoice Recommended = HistoryChoice.Month;

    /// <summary>
    /// Maps a preset option to its history preset.
    /// </summary>
    /// <param name="choice">The option to map.</param>
    /// <returns>The matching history preset.</returns>
    public static HistoryPreset ToPreset(HistoryChoice choice) => choice switch
    {
        HistoryChoice.Week => HistoryPreset.Week,
        HistoryChoice.Month => HistoryPreset.Month,
        HistoryChoice.Quarter => HistoryPreset.Quarter,
        HistoryChoice.Year => HistoryPreset.Year,
        _ => HistoryPreset.Custom
    };

    /// <summary>
    /// Reads which option the settings currently represent.
    /// </summary>
    /// <param name="settings">The settings to read from.</param>
    /// <returns>The matching history option.</returns>
    public static HistoryChoice Of(BackupSettings settings)
    {
        RetentionPolicy policy = settings.RetentionPolicy;

        // Reads the effective mode, not the stored Mode, so a mode the policy overrides is
        // reported as its effect.
        switch (policy.EffectiveMode)
        {
            case RetentionMode.KeepAllBackups:
                return HistoryChoice.KeepEverything;

            case RetentionMode.History:
                // A preset only counts as that named choice while cadence is automatic; a manual
                // cadence makes it Custom.
                if (policy.HistoryPreset == HistoryPreset.Custom || !settings.ExecutionPolicy.FullCadenceAutomatic)
                {
                    return HistoryChoice.Custom;
                }

                return policy.HistoryPreset switch
                {
                    HistoryPreset.Week => HistoryChoice.Week,
                    HistoryPreset.Month => HistoryChoice.Month,
                    HistoryPreset.Quarter => HistoryChoice.Quarter,
                    HistoryPreset.Year => HistoryChoice.Year,
                    _ => HistoryChoice.Custom
                };

            default:
                return HistoryChoice.Custom;
        }
    }

    /// <summary>
    /// Applies an option to settings that are to stay valid.
    /// </summary>
    /// <param name="choice">The option to apply.</param>
    /// <param name="settings">The settings to update.</param>
    public static void Apply(HistoryChoice choice, BackupSettings settings)
    {
        RetentionPolicy policy = settings.RetentionPolicy;
        ExecutionPolicy execution = settings.ExecutionPolicy;

        // Custom is left untouched here; its settings are written through
        // CustomHistorySettings.ApplyTo.
        if (choice == HistoryChoice.Custom)
        {
            return;
        }

        if (choice == HistoryChoice.KeepEverything)
        {
            policy.Mode = RetentionMode.KeepAllBackups;
            execution.FullCadenceAutomatic = false;
            // Keep-everything uses a fixed Monthly full cadence, the same value
            // CustomHistorySettings treats as automatic outside history mode.
            execution.FullCadence = FullBackupCadence.EveryMonth;
        }
        else
        {
            policy.Mode = RetentionMode.History;
            policy.HistoryPreset = ToPreset(choice);
            execution.FullCadenceAutomatic = true;
        }

        settings.BackupStrategy = BackupStrategy.Incremental;
    }

    /// <summary>
    /// Applies that a particular number of months should be kept in history mode.
    /// </summary>
    /// <param name="months">The number of months to keep.</param>
    /// <param name="settings">The settings to update.</param>
    public static void ApplyMonths(int months, BackupSettings settings)
    {
        RetentionPolicy policy = settings.RetentionPolicy;
        // Daily and weekly counts come from the Month preset; only the month count varies. For
        // example, months = 6 keeps the Month preset's daily and weekly counts, 6 monthlies, no
        // yearlies and at least 3 newest.
        HistoryRetentionRules reference = HistoryRetentionRules.ForPreset(HistoryPreset.Month);

        policy.Mode = RetentionMode.History;
        policy.HistoryPreset = HistoryPreset.Custom;
        policy.KeepDaily = reference.KeepDaily;
        policy.KeepWeekly = reference.KeepWeekly;
        policy.KeepMonthly = months;
        policy.KeepYearly = 0;
        policy.KeepNewestAtLeast = 3;
        settings.ExecutionPolicy.FullCadenceAutomatic = true;
        settings.BackupStrategy = BackupStrategy.Incremental;
    }

    /// <summary>The history periods the wizard offers, in the order it shows them.</summary>
    public static readonly IReadOnlyList<HistoryChoice> Presets =
    [
        HistoryChoice.Week,
        HistoryChoice.Month,
        HistoryChoice.Quarter,
        HistoryChoice.Year
    ];

    /// <summary>
    /// Reads the retention rules the settings currently represent, or null when they have no fixed
    /// rules to report (keep everything, or a custom configuration).
    /// </summary>
    /// <param name="choice">The option the rules describe.</param>
    /// <param name="settings">The settings to read from.</param>
    /// <returns>The rules, or null when there are none.</returns>
    public static HistoryRetentionRules? RulesOf(HistoryChoice choice, BackupSettings settings) => choice switch
    {
        HistoryChoice.KeepEverything => null,
        HistoryChoice.Custom => settings.RetentionPolicy.EffectiveMode == RetentionMode.History
            ? settings.RetentionPolicy.GetHistoryRules()
            : null,
        _ => HistoryRetentionRules.ForPreset(ToPreset(choice)),
    };
}
