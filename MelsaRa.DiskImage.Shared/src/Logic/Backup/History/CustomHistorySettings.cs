namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Configuration.Settings;

/// <summary>
/// One selected retention mode plus its mode-specific settings.
/// </summary>
public sealed record CustomHistorySettings
{
    /// <summary>
    /// Monthly is both the default explicit cadence and the cadence that From treats as "automatic"
    /// for non-history modes; ApplyTo writes the same value when automatic is on.
    /// </summary>
    const FullBackupCadence AutomaticCadenceWithoutHistory = FullBackupCadence.EveryMonth;

    /// <summary>Gets or initializes the selected retention mode.</summary>
    public CustomKeepKind Keep { get; init; }
    /// <summary>Gets or initializes the history retention rules.</summary>
    public HistoryRetentionRules Rules { get; init; } = HistoryRetentionRules.ForPreset(HistoryPreset.Month);
    /// <summary>Gets or initializes the number of backups to keep in fixed-number mode.</summary>
    public int FixedNumber { get; init; } = 10;

    /// <summary>Gets or initializes whether the strategy and full cadence are calculated automatically.</summary>
    public bool AutomaticMethod { get; init; } = true;
    /// <summary>Gets or initializes the explicit strategy used when automatic method is off.</summary>
    public BackupStrategy Strategy { get; init; } = BackupStrategy.Incremental;
    /// <summary>Gets or initializes the explicit cadence used when automatic method is off.</summary>
    public FullBackupCadence Cadence { get; init; } = AutomaticCadenceWithoutHistory;
    /// <summary>Gets or initializes the full-after-N-incrementals count.</summary>
    public int EveryN { get; init; } = 5;

    /// <summary>
    /// Reads the current settings as the Custom option's state.
    /// </summary>
    /// <param name="settings">The settings to read from.</param>
    /// <returns>The Custom option's state.</returns>
    public static CustomHistorySettings From(BackupSettings settings)
    {
        RetentionPolicy policy = settings.RetentionPolicy;
        ExecutionPolicy execution = settings.ExecutionPolicy;

        // Any effective mode other than fixed-number or time-based, FullOnly included, maps to
        // Everything.
        CustomKeepKind keep = policy.EffectiveMode switch
        {
            RetentionMode.FixedNumber => CustomKeepKind.FixedNumber,
            RetentionMode.History => CustomKeepKind.History,
            _ => CustomKeepKind.Everything
        };

        // Uses the effective cadence, so automatic time-based settings report the computed cadence
        // rather than the stored one.
        FullBackupCadence cadence = execution.GetEffectiveCadence(policy);
        // For history mode, the stored automatic flag is used. Otherwise "automatic" is inferred:
        // incremental strategy, not FullOnly and a Monthly cadence, which is exactly what ApplyTo
        // writes when AutomaticMethod is on.
        bool automaticMethod = keep == CustomKeepKind.History
            ? execution.FullCadenceAutomatic
            : settings.BackupStrategy == BackupStrategy.Incremental
              && policy.Mode != RetentionMode.FullOnly
              && cadence == AutomaticCadenceWithoutHistory;

        return new CustomHistorySettings
        {
            Keep = keep,
            Rules = keep == CustomKeepKind.History
                ? policy.GetHistoryRules()
                : HistoryRetentionRules.ForPreset(HistoryPreset.Month),
            FixedNumber = policy.MaxBackupsToRetain > 0 ? policy.MaxBackupsToRetain : 10,
            AutomaticMethod = automaticMethod,
            Strategy = settings.BackupStrategy,
            Cadence = cadence,
            EveryN = execution.FullEveryNIncrementalCount > 0 ? execution.FullEveryNIncrementalCount : 5,
        };
    }

    /// <summary>
    /// Applies this Custom state to the settings object.
    /// </summary>
    /// <param name="settings">The settings to update.</param>
    public void ApplyTo(BackupSettings settings)
    {
        RetentionPolicy policy = settings.RetentionPolicy;
        ExecutionPolicy execution = settings.ExecutionPolicy;
        // Rules are normalized before being compared with presets and written out, so equivalent
        // inputs match the same preset.
        HistoryRetentionRules rules = Rules.Normalized();

        switch (Keep)
        {
            case CustomKeepKind.History:
                policy.Mode = RetentionMode.History;
                // When the rules equal a preset exactly, that preset is stored, so the wizard can
                // show it as a named choice again.
                policy.HistoryPreset = MatchingPreset(rules) ?? HistoryPreset.Custom;
                policy.KeepDaily = rules.KeepDaily;
                policy.KeepWeekly = rules.KeepWeekly;
                policy.KeepMonthly = rules.KeepMonthly;
                policy.KeepYearly = rules.KeepYearly;
                policy.KeepNewestAtLeast = rules.KeepNewestAtLeast;
                policy.Enabled = false;
                break;
            case CustomKeepKind.FixedNumber:
                policy.Mode = RetentionMode.FixedNumber;
                // Clamped to at least 1, so zero or a negative value never stores "keep none".
                policy.MaxBackupsToRetain = Math.Max(1, FixedNumber);
                policy.Enabled = true;
                break;
            default:
                policy.Mode = RetentionMode.KeepAllBackups;
                policy.Enabled = false;
                break;
        }

        // The automatic method always forces an incremental strategy and turns off full-after-N,
        // then returns before the explicit strategy, cadence and count below are touched.
        if (AutomaticMethod)
        {
            settings.BackupStrategy = BackupStrategy.Incremental;
            if (Keep == CustomKeepKind.History)
            {
                execution.FullCadenceAutomatic = true;
            }
            else
            {
                execution.FullCadenceAutomatic = false;
                execution.FullCadence = FullBackupCadence.EveryMonth;
            }

            execution.FullEveryNIncrementalEnabled = false;
            return;
        }

        if (Keep == CustomKeepKind.History)
        {
            // Manual method marks history as Custom even when the rules match a preset, because Of
            // treats non-automatic cadence as Custom anyway.
            policy.HistoryPreset = HistoryPreset.Custom;
        }

        settings.BackupStrategy = Strategy;
        execution.FullCadenceAutomatic = false;
        // A full-only strategy never schedules extra fulls, so cadence is Never whatever Cadence
        // holds.
        execution.FullCadence = Strategy == BackupStrategy.Full
            ? FullBackupCadence.Never
            : Cadence;
        execution.FullEveryNIncrementalEnabled = Strategy != BackupStrategy.Full
            && Cadence == FullBackupCadence.EveryNIncrementals;
        // The count is stored, clamped to at least 1, even when full-after-N is disabled, so
        // re-enabling it later keeps a usable value.
        execution.FullEveryNIncrementalCount = Math.Max(1, EveryN);
    }

    /// <summary>
    /// Returns the first preset, in Presets order, whose rules are equal to the given ones, or null
    /// when none match.
    /// </summary>
    static HistoryPreset? MatchingPreset(HistoryRetentionRules rules)
    {
        foreach (HistoryChoice choice in HistoryChoices.Presets)
        {
            HistoryPreset preset = HistoryChoices.ToPreset(choice);
            if (HistoryRetentionRules.ForPreset(preset) == rules)
            {
                return preset;
            }
        }

        return null;
    }
}
