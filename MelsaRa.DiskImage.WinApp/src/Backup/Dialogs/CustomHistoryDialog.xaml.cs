/*
 * Edits a custom retention history on a clone of the caller's backup settings, turning it into a
 * CustomHistorySettings that is loaded into the radio buttons and combos. Every input change reads
 * the controls back into a new settings object and applies it to a fresh clone of the baseline.
 * The automatic method text is then recomputed on the UI thread, and the summary estimate runs on
 * the thread pool. A generation counter makes sure only the newest estimate is shown. Result is
 * replaced by the current control values only when OK is clicked.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Contracts.Retention;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Settings;
using MelsaRa.Shared.Lib.UI.Support;
using ComboBox=System.Windows.Controls.ComboBox;

namespace MelsaRa.DiskImage.WinApp.UI.Backup.Dialogs;

/// <summary>
/// Dialog to configure a custom retention history.
/// It never saves anything itself, just hands the values back to whoever opened it.
/// </summary>
public partial class CustomHistoryDialog : Window
{
	private readonly BackupSettings _baseline;
	private readonly HistoryInputs _inputs;

	/// <summary>Counter so a late estimate cannot overwrite one that already arrived.</summary>
	private int _generation;

	public CustomHistorySettings Result { get; private set; }

	public CustomHistoryDialog(BackupSettings settings, HistoryInputs inputs)
	{
		InitializeComponent();
		WindowEx.CenterWindow(this);

		// Cloning keeps every later preview ApplyTo away from the caller's object.
		_baseline = settings.Clone();
		_inputs = inputs;
		// Result starts from the baseline, so a cancelled dialog still exposes the values it
		// opened with.
		Result = CustomHistorySettings.From(_baseline);

		// Daily offers 0..31 (32 items); the floor, fixed number and every-N combos start at 1
		// instead of 0.
		Fill(DailyCombo, 0, 31);
		Fill(WeeklyCombo, 0, 12);
		Fill(MonthlyCombo, 0, 36);
		Fill(YearlyCombo, 0, 10);
		Fill(FloorCombo, 1, 10);
		Fill(FixedNumberCombo, 1, 100);
		Fill(EveryNCombo, 1, 100);

		StrategyCombo.ItemsSource = new[]
		{
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Strategy_Incremental, BackupStrategy.Incremental),
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Strategy_Differential, BackupStrategy.Differential),
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Strategy_Full, BackupStrategy.Full)
		};
		CadenceCombo.ItemsSource = new[]
		{
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Cadence_Month, FullBackupCadence.EveryMonth),
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Cadence_Week, FullBackupCadence.EveryWeek),
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Cadence_EveryN, FullBackupCadence.EveryNIncrementals),
			Item(MelsaRa.DiskImage.Resources.Properties.Resources.CustomHistory_Cadence_Never, FullBackupCadence.Never)
		};

		// Load runs while _loading is still true, so the change handlers fired by setting
		// selections skip UpdateState; the single UpdateState call below then draws the initial
		// state.
		Load(Result);
		_loading = false;
		UpdateState();
	}

	/// <summary>
	/// The field initializer runs before the constructor body, so this is true throughout Load.
	/// </summary>
	private bool _loading = true;

	#region combos

	private static void Fill(ComboBox combo, int min, int max)
	{
		// Count is max - min + 1, e.g. (1, 100) gives the 100 ints 1..100. Select depends on this
		// being a List<int>.
		combo.ItemsSource = Enumerable.Range(min, max - min + 1).ToList();
	}

	private static ComboBoxItem Item(string text, object tag) => new() { Content = text, Tag = tag };

	private static void Select(ComboBox combo, int value)
	{
		var list = (System.Collections.Generic.List<int>) combo.ItemsSource;
		// Out-of-range stored values snap to the nearest end, e.g. a monthly value of 45 selects
		// 36. The boxed int equals the matching list item.
		combo.SelectedItem = Math.Clamp(value, list[0], list[^1]);
	}

	private static void SelectTag(ComboBox combo, object tag)
	{
		// Falls back to the first item when no tag matches, e.g. an unlisted strategy selects
		// Incremental.
		combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tag))
		                     ?? combo.Items[0];
	}

	/// <summary>
	/// Yields 0 when nothing is selected; Read raises the 1-based values back to 1.
	/// </summary>
	private static int Value(ComboBox combo) => combo.SelectedItem is int i ? i : 0;

	private static T Tag<T>(ComboBox combo, T fallback)
		=> combo.SelectedItem is ComboBoxItem { Tag: T t } ? t : fallback;

	#endregion

	#region load / read

	private void Load(CustomHistorySettings s)
	{
		// If Keep matches none of the three kinds, no button is checked and Read later reports
		// History.
		KeepHistory.IsChecked = s.Keep == CustomKeepKind.History;
		KeepFixedNumber.IsChecked = s.Keep == CustomKeepKind.FixedNumber;
		KeepEverything.IsChecked = s.Keep == CustomKeepKind.Everything;

		Select(DailyCombo, s.Rules.KeepDaily);
		Select(WeeklyCombo, s.Rules.KeepWeekly);
		Select(MonthlyCombo, s.Rules.KeepMonthly);
		Select(YearlyCombo, s.Rules.KeepYearly);
		Select(FloorCombo, s.Rules.KeepNewestAtLeast);
		Select(FixedNumberCombo, s.FixedNumber);

		MethodAutomatic.IsChecked = s.AutomaticMethod;
		MethodManual.IsChecked = !s.AutomaticMethod;
		SelectTag(StrategyCombo, s.Strategy);
		SelectTag(CadenceCombo, s.Cadence);
		Select(EveryNCombo, s.EveryN);
	}

	private CustomHistorySettings Read(bool? automatic = null)
	{
		// Keep is chosen by priority: FixedNumber, then Everything, otherwise History.
		var result = new CustomHistorySettings
		{
			Keep = KeepFixedNumber.IsChecked == true
				? CustomKeepKind.FixedNumber
				: KeepEverything.IsChecked == true ? CustomKeepKind.Everything : CustomKeepKind.History,
			Rules = new HistoryRetentionRules(
				Value(DailyCombo), Value(WeeklyCombo), Value(MonthlyCombo), Value(YearlyCombo),
				Math.Max(1, Value(FloorCombo))),
			FixedNumber = Math.Max(1, Value(FixedNumberCombo)),
			AutomaticMethod = automatic ?? MethodAutomatic.IsChecked == true,
			Strategy = Tag(StrategyCombo, BackupStrategy.Incremental),
			Cadence = Tag(CadenceCombo, FullBackupCadence.EveryMonth),
			EveryN = Math.Max(1, Value(EveryNCombo))
		};
		return result;
	}

	#endregion

	#region refresh

	/// <summary>Any change in the dialog redraws the summary with the values read right now.</summary>
	private void Input_Changed(object sender, RoutedEventArgs e)
	{
		if (!_loading)
			UpdateState();
	}

	/// <summary>
	/// Redraws the sections, the line under "Method" and the summary.
	/// </summary>
	private void UpdateState()
	{
		TiersPanel.IsEnabled = KeepHistory.IsChecked == true;
		FixedNumberPanel.IsEnabled = KeepFixedNumber.IsChecked == true;
		ManualPanel.IsEnabled = MethodManual.IsChecked == true;

		var strategy = Tag(StrategyCombo, BackupStrategy.Incremental);
		// The Full strategy has no cadence. The every-N panel is shown only for a non-Full
		// strategy whose cadence is EveryNIncrementals.
		CadenceCombo.IsEnabled = strategy != BackupStrategy.Full;
		EveryNPanel.Visibility = strategy != BackupStrategy.Full
		                         && Tag(CadenceCombo, FullBackupCadence.EveryMonth) == FullBackupCadence.EveryNIncrementals
			? Visibility.Visible
			: Visibility.Collapsed;

		var preview = _baseline.Clone();

		// Forcing automatic makes the text under Method show what the automatic choice would be,
		// even while Manual is selected.
		Read(automatic: true).ApplyTo(preview);
		AutomaticMethodText.Text = HistoryOptions.MethodTextFor(preview, HistoryChoices.Of(preview));

		// Not awaited, so UpdateState returns while the estimate runs.
		RefreshSummaryAsync();
	}

	/// <summary>
	/// The heavy work (estimating the media and the size) runs in a thread pool, never on the UI thread.
	/// </summary>
	private async Task RefreshSummaryAsync()
	{
		// E.g. two quick changes start calls 1 and 2; if call 1 finishes last, 1 != 2 and its
		// result is dropped.
		var generation = ++_generation;
		var preview = _baseline.Clone();

		Read().ApplyTo(preview);

		HistoryOptions options;
		try
		{
			options = await Task.Run(() =>
				HistoryOptions.Build(preview, _inputs, DateTime.Today));
		}
		catch (Exception ex)
		{
			// On failure the summary keeps whatever it showed before.
			Log.Error("CustomHistoryDialog: estimating the history failed", ex);
			return;
		}

		if (generation != _generation) return;

		var chosen = options.SelectedOption;
		// A Custom choice shows only its description; other choices are prefixed with their title
		// and a middle dot.
		SummaryDescription.Text = chosen == null
			? string.Empty
			: chosen.Choice == HistoryChoice.Custom
				? chosen.Description
				: $"{chosen.Title} · {chosen.Description}";
		SummarySize.Text = chosen?.SizeText ?? string.Empty;
		SummaryDetail.Text = chosen?.DetailText ?? string.Empty;
		SummaryMethod.Text = options.MethodText;

		// The size is coloured by fit: error brush for DoesNotFit, warning brush for Tight, muted
		// brush otherwise, including when nothing is selected.
		if (chosen is { Fit: HistoryFit.DoesNotFit })
			SummarySize.SetResourceReference(TextBlock.ForegroundProperty, "StatusErrorBrush");
		else if (chosen is { Fit: HistoryFit.Tight })
			SummarySize.SetResourceReference(TextBlock.ForegroundProperty, "StatusWarningBrush");
		else
			SummarySize.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
	}

	#endregion

	private void OKButton_Click(object sender, RoutedEventArgs e)
	{
		// Setting DialogResult to true closes the dialog and lets ShowDialog return true.
		Result = Read();
		DialogResult = true;
	}
}
