using System.Windows.Input;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// Row of the backup plan card — one configured backup task.
/// </summary>
public class BackupTaskRowViewModel : ObservableObject
{
    /// <summary>The title of the task.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>What the task takes and where it goes.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>The repeat rate of the task; empty when there is none.</summary>
    public string ScheduleTag { get; init; } = string.Empty;

    /// <summary>
    /// This reports a tag to show only when the repeat rate is not empty.
    /// </summary>
    public bool HasScheduleTag => !string.IsNullOrEmpty(ScheduleTag);

    /// <summary>Whether the task is scheduled.</summary>
    public bool IsScheduled { get; init; }

    /// <summary>Whether the task's destination is unreachable.</summary>
    public bool IsDisconnected { get; init; }

    /// <summary>How many configured tasks the row stands for.</summary>
    public int MergedTaskCount { get; init; }

    /// <summary>
    /// An unreachable destination shows the row as a warning rather than OK, even when its status
    /// is OK.
    /// </summary>
    public bool IsOk => Status == StatusEnum.OK && !IsDisconnected;
    public bool IsWarning => Status == StatusEnum.Warning || IsDisconnected;
    /// <summary>
    /// An unreachable destination does not change the error state, so an error row that is also
    /// disconnected reports both warning and error.
    /// </summary>
    public bool IsError => Status == StatusEnum.Error;

    /// <summary>The row's state.</summary>
    public StatusEnum Status { get; init; } = StatusEnum.OK;

    /// <summary>The inline action of the row; empty when there is none.</summary>
    public string ActionText { get; init; } = string.Empty;

    /// <summary>
    /// An action needs only its label here; the command may still be null.
    /// </summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionText);

    /// <summary>Performs the row's action; null when the row has none.</summary>
    public ICommand? ActionCommand { get; init; }

    /// <summary>Opens the backup behind the task; null when there is nothing to open.</summary>
    public ICommand? OpenCommand { get; init; }
}

/// <summary>
/// One whole card of the start page — header, rows, fallback and footer in a single uniform layout.
/// </summary>
public class BackupPlanSectionViewModel : ObservableObject
{
    /// <summary>The card title.</summary>
    public string Header { get; init; } = string.Empty;

    /// <summary>The rows of the card, in the order they are shown.</summary>
    public IReadOnlyList<BackupTaskRowViewModel> Rows { get; init; } = new List<BackupTaskRowViewModel>();

    /// <summary>True when the card holds anything; an empty card shows its fallback instead.</summary>
    public bool HasRows => Rows.Count > 0;

    /// <summary>The text shown when the card has no rows and no fallback action.</summary>
    public string EmptyText { get; init; } = string.Empty;

    /// <summary>
    /// The empty text and the empty action never show together. Once a fallback action is usable it
    /// replaces the text, and neither shows while the card has rows.
    /// </summary>
    public bool ShowEmptyText => !HasRows && !HasEmptyAction;

    /// <summary>The label of the fallback's action, or empty when there is none.</summary>
    public string EmptyActionText { get; init; } = string.Empty;

    /// <summary>
    /// A fallback action counts only when it has both a command and a label, so a label alone shows
    /// the empty text instead.
    /// </summary>
    public bool HasEmptyAction => EmptyActionCommand != null && !string.IsNullOrEmpty(EmptyActionText);

    /// <summary>
    /// This is true only for an empty card that has a usable fallback action.
    /// </summary>
    public bool ShowEmptyAction => !HasRows && HasEmptyAction;

    /// <summary>Runs the fallback's action.</summary>
    public ICommand? EmptyActionCommand { get; init; }

    /// <summary>The detail shown with the fallback's action.</summary>
    public string EmptyActionDetail { get; init; } = string.Empty;

    /// <summary>
    /// This is the footer label; it is only shown when FooterCommand is also set.
    /// </summary>
    public string FooterText { get; init; } = string.Empty;
    /// <summary>
    /// A footer needs both a command and text; a footer text with no command stays hidden.
    /// </summary>
    public bool HasFooter => FooterCommand != null && !string.IsNullOrEmpty(FooterText);

    public ICommand? FooterCommand { get; init; }

    /// <summary>How many items the card stands for in all.</summary>
    public int TotalCount { get; init; }
}

/// <summary>
/// Row of the run history card — one backup run.
/// </summary>
public class RunHistoryRowViewModel : ObservableObject
{
    /// <summary>When the run took place.</summary>
    public DateTime? When { get; init; }

    /// <summary>The text telling when the run took place.</summary>
    public string WhenText { get; init; } = string.Empty;

    /// <summary>The outcome of the run.</summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>The state of the run.</summary>
    public StatusEnum Status { get; init; } = StatusEnum.OK;

    /// <summary>What triggered the run.</summary>
    public string TriggerText { get; init; } = string.Empty;

    /// <summary>
    /// These three flags follow Status alone. For any other status value all three are false.
    /// </summary>
    public bool IsOk => Status == StatusEnum.OK;
    public bool IsWarning => Status == StatusEnum.Warning;
    public bool IsError => Status == StatusEnum.Error;

    /// <summary>Opens the run; null when there is nothing to open.</summary>
    public ICommand? OpenCommand { get; init; }
}

/// <summary>
/// Row of the restore sources card — one backup source to restore from.
/// </summary>
public class RestoreSourceRowViewModel : ObservableObject
{
    /// <summary>The source's name — a drive or a folder.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Which backup the row stands for and where it comes from.</summary>
    public string Detail { get; init; } = string.Empty;

    /// <summary>The inline action of the row; empty when there is none.</summary>
    public string ActionText { get; init; } = string.Empty;

    /// <summary>Whether the row has an action text.</summary>
    public bool HasAction => !string.IsNullOrEmpty(ActionText);

    /// <summary>False for a source whose destination is unreachable.</summary>
    public bool IsAvailable { get; init; }

    /// <summary>True for the source holding the newest backup.</summary>
    public bool IsNewest { get; init; }

    /// <summary>Performs the row's action.</summary>
    public ICommand? ActionCommand { get; init; }

    /// <summary>Opens the row's backup; null when there is nothing to open.</summary>
    public ICommand? OpenCommand { get; init; }
}

/// <summary>
/// The facts of a backup plan — what is to be backed up, where it will go, the schedule and the settings.
/// </summary>
/// <remarks>
/// Drive names are passed as names, not as full records.
/// </remarks>
public sealed record PlanFacts(BackupScope Scope, IReadOnlyList<string> DriveNames, int FolderCount, int FileCount, string Destination, Schedule Schedule, BackupSettings Settings);
