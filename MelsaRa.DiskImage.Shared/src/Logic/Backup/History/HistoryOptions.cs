using System.Globalization;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.Shared.Lib.UI.Converter;

namespace MelsaRa.DiskImage.Shared.Logic.Backup.History;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// The History menu options as they appear on screen: the presets, a Custom row for a policy the
/// presets cannot express, and Keep everything.
///
/// Each preset reads the tier rules reserved for it (<see cref="HistoryRetentionRules.ForPreset" />)
/// and the cadence derived from them. Every option carries its own estimated size.
///
/// The example sentence behind each row (<see cref="ExampleSentence" />) is built here from the
/// estimate's kept series; every other sentence is a localized formatting.
/// </summary>
public sealed class HistoryOptions
{
    private HistoryOptions(IReadOnlyList<HistoryOption> options, HistoryChoice selected, string methodText)
    {
        Options = options;
        Selected = selected;
        MethodText = methodText;
    }

    /// <summary>In display order: the presets, then Custom (when selected), then Keep everything.</summary>
    public IReadOnlyList<HistoryOption> Options { get; }
    public HistoryChoice Selected { get; }

    /// <summary>The one-line plain-language summary of the selection and its schedule.</summary>
    public string MethodText { get; }

    /// <summary>The option for <see cref="Selected" />.</summary>
    public HistoryOption SelectedOption => Options.FirstOrDefault(o => o.Choice == Selected);

    /// <summary>Builds the options from the current configuration and the measured inputs.</summary>
    public static HistoryOptions Build(BackupSettings settings, HistoryInputs inputs, DateTime today,
        HistoryChoice? selected = null)
    {
        // An explicit selection overrides the choice read from the settings, so the page can
        // preview another option.
        var chosen = selected ?? HistoryChoices.Of(settings);
        var options = new List<HistoryOption>();

        foreach (var preset in HistoryChoices.Presets)
            options.Add(BuildPreset(preset, inputs, today));

        // A policy matching no preset gets its own row rather than disappearing into a preset.
        if (chosen == HistoryChoice.Custom)
            options.Add(BuildCustom(settings, inputs, today));

        options.Add(BuildUnlimited(inputs));

        return new HistoryOptions(options, chosen, MethodTextFor(settings, chosen));
    }

    /// <summary>
    /// The preset most users will want with these files: Month when it fits or when the destination
    /// cannot report its free space, otherwise the longest preset that fits, and Week when none does.
    /// </summary>
    public static HistoryChoice DefaultFor(HistoryInputs inputs, DateTime today)
    {
        // Without a free-space figure no preset can be judged, so the recommended Month is
        // returned.
        if (inputs.AvailableBytes is null) return HistoryChoice.Month;

        // Month first: it is the recommended option.
        if (Judge(HistoryChoice.Month) != HistoryFit.DoesNotFit) return HistoryChoice.Month;

        bool judge(HistoryChoice c) => Judge(c) != HistoryFit.DoesNotFit;
        // Presets are walked from the end of the list, so this relies on HistoryChoices.Presets
        // being ordered shortest to longest. The first one that is not DoesNotFit wins, and Week
        // is the answer when none fits.
        return Enumerable.Reverse(HistoryChoices.Presets).FirstOrDefault(judge, HistoryChoice.Week);

        HistoryFit Judge(HistoryChoice choice) =>
            HistoryStorageEstimator.Judge(EstimatePreset(choice, inputs, today).PeakBytes, inputs.AvailableBytes);
    }

    /// <summary>
    /// The estimate behind one preset. The defaults travel here as named values so the call reads
    /// the same from every call site: the cadence each rule set derives, the incremental arm (the
    /// presets never run differential), and the FullEveryNIncremental count the estimator
    /// requires.
    /// </summary>
    private static HistoryEstimate EstimatePreset(HistoryChoice preset, HistoryInputs inputs, DateTime today)
    {
        var rules = HistoryRetentionRules.ForPreset(HistoryChoices.ToPreset(preset));
        const BackupStrategy backupStrategy = BackupStrategy.Incremental;
        // The estimator needs the count even for a cadence-driven schedule, so the presets pass a
        // fixed 5.
        const int fullEveryNIncremental = 5;
        return HistoryStorageEstimator.Estimate(rules, rules.DerivedFullBackupCadence, backupStrategy,
            inputs.FullBytes, inputs.ChangeBytes, today, fullEveryNIncremental);
    }

    private static HistoryOption BuildPreset(HistoryChoice preset, HistoryInputs inputs, DateTime today)
    {
        var rules = HistoryRetentionRules.ForPreset(HistoryChoices.ToPreset(preset));
        var estimate = EstimatePreset(preset, inputs, today);

        var (title, description) = preset switch
        {
            HistoryChoice.Week => (Resources.History_Option_Week_Title, Resources.History_Option_Week_Description),
            HistoryChoice.Month => (Resources.History_Option_Month_Title, Resources.History_Option_Month_Description),
            HistoryChoice.Quarter => (Resources.History_Option_Quarter_Title, Resources.History_Option_Quarter_Description),
            _ => (Resources.History_Option_Year_Title, Resources.History_Option_Year_Description)
        };

        return WithEstimate(preset, title, description, recommended: preset == HistoryChoice.Month,
            rules, estimate, inputs, today);
    }

    /// <summary>
    /// The row for a policy the presets cannot express: a last N count is shown as such, a tier
    /// policy with its own rules and estimate.
    /// </summary>
    private static HistoryOption BuildCustom(BackupSettings settings, HistoryInputs inputs, DateTime today)
    {
        var policy = settings.RetentionPolicy;

        // A policy in NoLimit mode is a plain last-N count. It has no tier rules to estimate, so
        // its fit stays Unknown and it carries no size.
        if (policy.EffectiveMode == RetentionMode.FixedNumber)
        {
            var count = string.Format(Resources.History_Custom_LastN, policy.MaxBackupsToRetain);
            return new HistoryOption
            {
                Choice = HistoryChoice.Custom,
                Title = Resources.History_Option_Custom_Title,
                Description = count,
                Fit = HistoryFit.Unknown,
                DetailText = string.Format(Resources.History_Example_LastN, policy.MaxBackupsToRetain)
            };
        }

        var rules = policy.GetHistoryRules();
        // Custom uses the configured strategy, cadence and full-every-N count, whereas the presets
        // use their fixed incremental defaults.
        var cadence = settings.ExecutionPolicy.GetEffectiveCadence(policy);
        var estimate = HistoryStorageEstimator.Estimate(rules, cadence, settings.BackupStrategy,
            inputs.FullBytes, inputs.ChangeBytes, today, settings.ExecutionPolicy.FullEveryNIncrementalCount);

        return WithEstimate(HistoryChoice.Custom, Resources.History_Option_Custom_Title,
            DescribeTiers(rules), recommended: false, rules, estimate, inputs, today);
    }

    /// <summary>Keep everything never thins, so its size depends on time rather than on counts.</summary>
    private static HistoryOption BuildUnlimited(HistoryInputs inputs)
    {
        var monthly = HistoryStorageEstimator.MonthlyGrowthBytes(inputs.FullBytes, inputs.ChangeBytes);

        // The time until full is shown only when free space is known and above zero and the
        // estimator returns a month count. Every other case falls back to the no-capacity
        // sentence.
        var detail = inputs.AvailableBytes is { } available and > 0
                      && HistoryStorageEstimator.MonthsUntilFull(available, inputs.FullBytes, inputs.ChangeBytes) is
                          { } months
            ? string.Format(Resources.History_KeepEverything_Warning, Destination(inputs), months)
            : Resources.History_KeepEverything_NoCapacity;

        return new HistoryOption
        {
            Choice = HistoryChoice.KeepEverything,
            Title = Resources.History_Option_KeepEverything_Title,
            Description = Resources.History_Option_KeepEverything_Description,
            SizeText = monthly > 0 ? string.Format(Resources.History_Size_PerMonth, Bytes(monthly)) : string.Empty,
            Fit = HistoryFit.Unknown,
            DetailText = detail
        };
    }

    private static HistoryOption WithEstimate(HistoryChoice choice, string title, string description,
        bool recommended, HistoryRetentionRules rules, HistoryEstimate estimate, HistoryInputs inputs,
        DateTime today)
    {
        var fit = HistoryStorageEstimator.Judge(estimate.PeakBytes, inputs.AvailableBytes);
        var bytes = Bytes(estimate.PeakBytes);

        // A zero full size means nothing has been measured yet, so no size is shown rather than a
        // zero-byte estimate.
        var sizeText = inputs.FullBytes == 0 ? string.Empty : fit switch
        {
            HistoryFit.Tight => string.Format(Resources.History_Size_Tight, bytes),
            HistoryFit.DoesNotFit => string.Format(Resources.History_Size_DoesNotFit, bytes),
            _ => string.Format(Resources.History_Size, bytes)
        };

        string detail;
        var monthsThatFit = 0;
        if (fit == HistoryFit.DoesNotFit)
        {
            // available is non-null whenever fit is DoesNotFit.
            var available = inputs.AvailableBytes ?? 0;
            // The months that fit are computed only when the rules keep monthly points. Otherwise
            // the room-for hint is left out and MonthsThatFit stays 0.
            monthsThatFit = rules.KeepMonthly > 0
                ? HistoryStorageEstimator.MonthsThatFit(rules, inputs.FullBytes, inputs.ChangeBytes, available, today)
                : 0;

            var sentence = string.Format(Resources.History_DoesNotFit, bytes, Destination(inputs),
                Bytes(available));

            detail = monthsThatFit > 0
                ? sentence + " " + string.Format(Resources.History_DoesNotFit_RoomFor, monthsThatFit)
                : sentence;
        }
        else
        {
            detail = ExampleSentence(estimate);

            // The spare room is the free space minus the peak size. Tight means it fits, so the
            // subtraction is expected not to wrap on the unsigned values.
            if (fit == HistoryFit.Tight && inputs.AvailableBytes is { } tightAvailable)
                detail += " " + string.Format(Resources.History_Tight,
                    Bytes(tightAvailable - estimate.PeakBytes), Destination(inputs));
        }

        return new HistoryOption
        {
            Choice = choice,
            Title = title,
            Description = description,
            IsRecommended = recommended,
            SizeText = sizeText,
            Fit = fit,
            NeededBytes = estimate.PeakBytes,
            DetailText = detail,
            MonthsThatFit = monthsThatFit
        };
    }

    /// <summary>
    /// The sentence behind each row's detail: how far back the recent backups reach today, and the
    /// older weekly, monthly and yearly points kept beyond them. Empty when nothing recent is kept.
    /// </summary>
    public static string ExampleSentence(HistoryEstimate estimate)
    {
        var kept = estimate.Today.Kept;
        var tiers = estimate.Series
            .Where(c => kept.TryGetValue(c.Id, out _))
            .Select(c => (Candidate: c, Reason: kept[c.Id]))
            .OrderByDescending(x => x.Candidate.BackupTime)
            .ToList();

        var recent = tiers
            .Where(x => x.Reason.HasFlag(RetentionReason.Daily) || x.Reason.HasFlag(RetentionReason.Newest))
            .Select(x => x.Candidate.BackupTime)
            .ToList();
        // Every kept backup is ordered newest first, and only the ones kept as Daily or Newest
        // count as recent. With none of those there is no start date for the sentence, so the row
        // shows no example at all.
        if (recent.Count == 0) return string.Empty;

        var oldestRecent = recent.Min();
        // Each older tier lists only points before the oldest entry of the tier newer than it. If
        // a backup is kept both weekly and monthly, it is counted once, in the tier nearest today.
        // When a tier is empty, the bound carries over unchanged. For example, with no weekly
        // points, monthly is bounded by the oldest recent backup.
        var weekly = OlderThan(tiers, RetentionReason.Weekly, oldestRecent);
        var oldestWeekly = weekly.Count > 0 ? weekly.Min() : oldestRecent;
        var monthly = OlderThan(tiers, RetentionReason.Monthly, oldestWeekly);
        var oldestMonthly = monthly.Count > 0 ? monthly.Min() : oldestWeekly;
        var yearly = OlderThan(tiers, RetentionReason.Yearly, oldestMonthly);

        var series = estimate.Series;
        // The last entry of the series acts as "today" when choosing date patterns, so the series
        // must be non-empty and ordered oldest to newest. A date in the same year as that entry
        // drops its year.
        var today = series[series.Count - 1].BackupTime;

        var older = new List<string>();
        // Too many single dates read as a list of numbers: summarize each tier by how far it reaches.
        var summarize = weekly.Count + monthly.Count > 5 || yearly.Count > 0;
        if (!summarize)
        {
            older.AddRange(weekly.Concat(monthly).Select(d => ShortDate(d, today)));
        }
        else
        {
            if (weekly.Count > 0)
                older.Add(string.Format(Resources.History_Example_WeeklyBackTo, ShortDate(oldestWeekly, today)));
            if (monthly.Count > 0)
                older.Add(string.Format(Resources.History_Example_MonthlyBackTo, ShortDate(oldestMonthly, today)));
        }

        // Yearly points are always summarized by the year of the oldest one, even when the other
        // tiers are listed date by date.
        if (yearly.Count > 0)
            older.Add(string.Format(Resources.History_Example_YearlyBackTo, yearly.Min().Year));

        var day = oldestRecent.ToString(Resources.History_DatePattern_Day, CultureInfo.CurrentCulture);
        if (older.Count == 0)
            return string.Format(Resources.History_Example, day);

        // The choice of format follows summarize, so the listed dates and the "back to" phrases
        // each get the sentence pattern written for them.
        return string.Format(summarize ? Resources.History_Example_WithTiers : Resources.History_Example_WithOlder,
            day, JoinList(older));
    }

    private static List<DateTime> OlderThan(List<(RetentionCandidate Candidate, RetentionReason Reason)> tiers,
        RetentionReason reason, DateTime bound)
    {
        return tiers
            .Where(x => x.Reason.HasFlag(reason) && x.Candidate.BackupTime < bound)
            .Select(x => x.Candidate.BackupTime)
            .ToList();
    }

    private static string ShortDate(DateTime date, DateTime today)
    {
        return date.ToString(date.Year == today.Year
                ? Resources.History_DatePattern_Short
                : Resources.History_DatePattern_ShortWithYear,
            CultureInfo.CurrentCulture);
    }

    /// <summary>Joins the items as a sentence list, with the last separator before the final item.</summary>
    public static string JoinList(IReadOnlyList<string> items)
    {
        return items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            _ => string.Join(Resources.History_List_Separator, items.Take(items.Count - 1))
                 + Resources.History_List_LastSeparator + items[items.Count - 1]
        };
    }

    public static string DescribeTiers(HistoryRetentionRules rules)
    {
        var parts = new List<string>();
        if (rules.KeepDaily > 0)
            parts.Add(string.Format(Resources.History_Custom_Daily, rules.KeepDaily));
        if (rules.KeepWeekly > 0)
            parts.Add(string.Format(Resources.History_Custom_Weekly, rules.KeepWeekly));
        if (rules.KeepMonthly > 0)
            parts.Add(string.Format(Resources.History_Custom_Monthly, rules.KeepMonthly));
        if (rules.KeepYearly > 0)
            parts.Add(string.Format(Resources.History_Custom_Yearly, rules.KeepYearly));

        // The last-N floor keeps the backup itself, so "keeps nothing at all" was never true.
        if (parts.Count == 0)
            parts.Add(string.Format(Resources.History_Custom_LastN, rules.KeepNewestAtLeast));

        var described = string.Join(Resources.History_List_Separator, parts);
        return char.ToUpper(described[0], CultureInfo.CurrentCulture) + described[1..];
    }

    /// <summary>The title and description of the choice the settings currently hold.</summary>
    public static (string Title, string Description) Describe(BackupSettings settings)
    {
        return HistoryChoices.Of(settings) switch
        {
            HistoryChoice.Week => (Resources.History_Option_Week_Title, Resources.History_Option_Week_Description),
            HistoryChoice.Month => (Resources.History_Option_Month_Title, Resources.History_Option_Month_Description),
            HistoryChoice.Quarter => (Resources.History_Option_Quarter_Title, Resources.History_Option_Quarter_Description),
            HistoryChoice.Year => (Resources.History_Option_Year_Title, Resources.History_Option_Year_Description),
            HistoryChoice.KeepEverything => (Resources.History_Option_KeepEverything_Title,
                Resources.History_Option_KeepEverything_Description),
            _ => (Resources.History_Option_Custom_Title,
                settings.RetentionPolicy.EffectiveMode == RetentionMode.History
                    ? DescribeTiers(settings.RetentionPolicy.GetHistoryRules())
                    : string.Format(Resources.History_Custom_LastN, settings.RetentionPolicy.MaxBackupsToRetain))
        };
    }

    /// <summary>The one-line summary of the chosen method and the schedule it implies.</summary>
    public static string MethodTextFor(BackupSettings settings, HistoryChoice choice)
    {
        var (method, schedule) = MethodParts(settings, choice);
        return schedule is null
            ? string.Format(Resources.History_Method_Single, method)
            : string.Format(Resources.History_Method, method, schedule);
    }

    /// <summary>The Method row's own one-line value: <see cref="MethodTextFor" /> without its label.</summary>
    public static string MethodValueFor(BackupSettings settings, HistoryChoice choice)
    {
        var (method, schedule) = MethodParts(settings, choice);
        var value = schedule is null ? method : string.Format(Resources.History_Method_Value, method, schedule);
        // An empty value is returned as is, because indexing its first character would throw.
        return value.Length == 0 ? value : char.ToUpper(value[0], CultureInfo.CurrentCulture) + value[1..];
    }

    private static (string Method, string? Schedule) MethodParts(BackupSettings settings, HistoryChoice choice)
    {
        if (settings.BackupStrategy == BackupStrategy.FullOnly)
            return (Resources.History_Method_FullOnly, null);

        // Keep everything always reports the monthly full schedule. Custom reads the configured
        // cadence, and the presets read the cadence derived from their rules.
        var cadence = choice == HistoryChoice.KeepEverything
            ? FullBackupCadence.EveryMonth
            : choice == HistoryChoice.Custom
                ? settings.ExecutionPolicy.GetEffectiveCadence(settings.RetentionPolicy)
                : HistoryRetentionRules.ForPreset(HistoryChoices.ToPreset(choice)).DerivedFullBackupCadence;

        var full = cadence switch
        {
            FullBackupCadence.EveryMonth => Resources.History_Method_Full_StartOfMonth,
            FullBackupCadence.EveryWeek => Resources.History_Method_Full_StartOfWeek,
            FullBackupCadence.EveryNIncrementals => string.Format(Resources.History_Method_Full_EveryN,
                settings.ExecutionPolicy.FullEveryNIncrementalCount),
            _ => Resources.History_Method_Full_Never
        };

        // Differential is reported only for Custom. The presets are always estimated as
        // incremental, whatever the settings hold.
        var differential = choice == HistoryChoice.Custom && settings.BackupStrategy == BackupStrategy.Differential;
        return (full, differential
            ? Resources.History_Method_Changes_Differential
            : Resources.History_Method_Changes_Incremental);
    }

    private static string Destination(HistoryInputs inputs) =>
        string.IsNullOrWhiteSpace(inputs.DestinationName) ? Resources.History_Destination_Fallback : inputs.DestinationName;

    /// <summary>
    /// An empty string stands in if the converter returns null, so the format calls never receive
    /// null.
    /// </summary>
    private static string Bytes(ulong bytes) => Converter.ConvertBytes(bytes, 1, false) ?? string.Empty;
}
