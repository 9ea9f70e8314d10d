/*
 * Builds the Tools page as cards sorted into titled sections. Refresh creates four groups and
 * passes each tool through AddTool, which drops tools hidden in fortress mode and marks
 * trial-restricted ones. AddGroup discards empty groups, and BuildLayout arranges the rest in rows
 * through GroupIntoRows, CreatePackedRow, CreateSection and CreateCardsControl. Each card's
 * command comes from BuildToolCommand, which shows the premium dialog instead of running a
 * trial-gated tool during a trial. Several tool callbacks first ask MainWindow whether an
 * operation is running, then keep a ToolOperationScope open while their modal dialog is shown, so
 * ToolOperationScope.IsActive is true for that time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Controls;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Tools;
using MelsaRa.DiskImage.WinApp.UI.Tools.ConnectNetworkDrive;
using MelsaRa.DiskImage.WinApp.UI.Tools.ConvertToVirtualDisk;
using MelsaRa.DiskImage.WinApp.UI.Tools.CreateImageFromDisk;
using MelsaRa.DiskImage.WinApp.UI.Tools.RestoreImageToDisk;
using MelsaRa.DiskImage.WinApp.UI.Tools.UnmountImage;
using MelsaRa.DiskImage.WinApp.UI.Tools.Validate;
using MelsaRa.Shared.CheckAndRepair.Dialog;
using MelsaRa.Shared.CheckAndRepair.Library;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.DiskImage.WinApp.UI.Dashboard;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using ToolTexts = MelsaRa.DiskImage.Resources.Properties.Tools;

namespace MelsaRa.DiskImage.WinApp.UI.Tools;

/// <summary>
/// Interaction logic for ToolsListControl.xaml
/// </summary>
public partial class ToolsListControl : BaseControl
{
	/// <summary>
	/// AddTool appends each icon file name to this pack URI, so every name must match a resource in
	/// that tiles folder.
	/// </summary>
	private const string ToolIconRoot = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";
	/// <summary>
	/// A group with at least this many cards gets a row to itself. Smaller groups are packed
	/// together until their combined card count reaches it.
	/// </summary>
	private const int CardsPerRow = 3;

	public ToolsListControl()
	{
		InitializeComponent();
	}

	public override bool IsNextVisible() => false;

	public override bool IsPreviousCancel() => true;

	/// <summary>
	/// The back callback is stored before Refresh because ImportBackupsCallback invokes it after an
	/// import.
	/// </summary>
	public void Init(Action movePreviousCallback)
	{
		MovePreviousCallback = movePreviousCallback;
		Refresh();
	}

	/// <summary>
	/// Rebuilds all groups and the whole layout from scratch each time, so fortress and trial
	/// settings are read again. ToolsControl.RefreshLicense depends on this.
	/// </summary>
	public void Refresh()
	{
		ObservableCollection<ToolGroupViewModel> groups = new ObservableCollection<ToolGroupViewModel>();

		ToolGroupViewModel backupGroup = new ToolGroupViewModel(ToolTexts.ToolsGroup_BackupUtilities, null);
		AddTool(backupGroup, ToolTexts.Validate_Title, ToolTexts.Validate_Description, "validate-56.png", ValidateCallback, trialGated: false, fortressModeVisible: true);
		AddTool(backupGroup, ToolTexts.ImportBackups_Title, ToolTexts.ImportBackups_Description, "import-56.png", ImportBackupsCallback, trialGated: false, fortressModeVisible: false);
		AddTool(backupGroup, ToolTexts.Convert_Title, ToolTexts.Convert_Description, "convert-56.png", ConvertCallback, trialGated: true, fortressModeVisible: false);
		AddGroup(groups, backupGroup);

		ToolGroupViewModel vdGroup = new ToolGroupViewModel(ToolTexts.ToolsGroup_VirtualDisks, ToolTexts.ToolsGroup_VirtualDisks_Info);
		AddTool(vdGroup, ToolTexts.MountImage_Title, ToolTexts.MountImage_Description, "mount-56.png", MountImageCallback, trialGated: true, fortressModeVisible: false);
		AddTool(vdGroup, ToolTexts.UnmountImage_Title, ToolTexts.UnmountImage_Description, "unmount-56.png", UnmountImageCallback, trialGated: false, fortressModeVisible: false);
		AddTool(vdGroup, ToolTexts.CreateImageFromDisk_Title, ToolTexts.CreateImageFromDisk_Description, "create-vhdx-56.png", CreateImageFromDiskCallback, trialGated: true, fortressModeVisible: false);
		AddTool(vdGroup, ToolTexts.RestoreImageToDisk_Title, ToolTexts.RestoreImageToDisk_Description, "restore-vhdx-56.png", RestoreImageToDiskCallback, trialGated: true, fortressModeVisible: false);
		AddGroup(groups, vdGroup);

		ToolGroupViewModel networkGroup = new ToolGroupViewModel(ToolTexts.ToolsGroup_Network, null);
		AddTool(networkGroup, ToolTexts.ConnectNetworkDrive_Title, ToolTexts.ConnectNetworkDrive_Description, "connect-network-drive-56.png", ConnectNetworkDriveCallback, trialGated: false, fortressModeVisible: true);
		AddGroup(groups, networkGroup);

		ToolGroupViewModel systemGroup = new ToolGroupViewModel(ToolTexts.ToolsGroup_System, null);
		AddTool(systemGroup, ToolTexts.CheckAndRepair_Title, ToolTexts.CheckAndRepair_Description, "check-and-repair-56.png", CheckAndRepairSelectedCallback, trialGated: false, fortressModeVisible: false);
		AddTool(systemGroup, ToolTexts.CommandPrompt_Title, ToolTexts.CommandPrompt_Description, "command-prompt-56.png", CommandPromptSelectedCallback, trialGated: false, fortressModeVisible: true);
		AddGroup(groups, systemGroup);

		BuildLayout(groups);
		// The notice is on if any visible card is trial-restricted. For example, in a trial the
		// Convert card alone makes this true.
		bool trial = false;
		foreach (ToolGroupViewModel group in groups)
		{
			foreach (ActionCardViewModel card in group.Tools)
			{
				trial |= card.IsTrialRestricted;
			}
		}
		TrialNotice.Refresh(trial);
	}

	private void AddTool(ToolGroupViewModel group, string title, string description, string iconFile, Action action, bool trialGated, bool fortressModeVisible)
	{
		// In fortress mode only Validate, Connect Network Drive and Command Prompt pass this
		// check. The Virtual Disks group is then left empty, and AddGroup drops it.
		if (SharedConfig.IsFortressMode && !fortressModeVisible)
		{
			return;
		}
		// IsTrialRestricted is fixed when the card is built, but the command checks IsTrial again
		// on each click.
		group.Tools.Add(new ActionCardViewModel
		{
			Icon = new BitmapImage(new Uri(ToolIconRoot + iconFile)),
			Title = title,
			Description = description,
			Command = BuildToolCommand(action, trialGated),
			IsTrialRestricted = trialGated && SharedConfig.IsTrial
		});
	}

	private static void AddGroup(ObservableCollection<ToolGroupViewModel> groups, ToolGroupViewModel group)
	{
		// Skipping empty groups keeps a section header from appearing with no cards under it.
		if (group.Tools.Count > 0)
		{
			groups.Add(group);
		}
	}

	/// <summary>
	/// Lays out the tool groups adaptively: groups with a few cards pack into
	/// side-by-side columns sized by card count; groups with a full row of cards
	/// get their own full-width row, so columns stay aligned per row.
	/// </summary>
	private void BuildLayout(IEnumerable<ToolGroupViewModel> groups)
	{
		// Clearing first lets Refresh run repeatedly without adding duplicate sections.
		LayoutRoot.Children.Clear();
		bool firstRow = true;
		foreach (List<ToolGroupViewModel> row in GroupIntoRows(groups))
		{
			// A one-group row can be a full group or a small group left over at the end. Either
			// way it is shown as a plain section, with no grid around it.
			FrameworkElement rowElement = row.Count == 1
				? CreateSection(row[0])
				: CreatePackedRow(row);

			if (!firstRow)
			{
				// Every row after the first gets a 20-unit gap above it.
				rowElement.Margin = new Thickness(0, 20, 0, 0);
			}
			LayoutRoot.Children.Add(rowElement);
			firstRow = false;
		}
	}

	private static List<List<ToolGroupViewModel>> GroupIntoRows(IEnumerable<ToolGroupViewModel> groups)
	{
		List<List<ToolGroupViewModel>> rows = new List<List<ToolGroupViewModel>>();
		List<ToolGroupViewModel> pending = new List<ToolGroupViewModel>();
		int pendingCards = 0;

		// Pending is reused after each flush, so its contents are copied before it is cleared.
		void FlushPending()
		{
			if (pending.Count > 0)
			{
				rows.Add(new List<ToolGroupViewModel>(pending));
				pending.Clear();
				pendingCards = 0;
			}
		}

		foreach (ToolGroupViewModel group in groups)
		{
			// In normal mode, Backup Utilities (3 cards) and Virtual Disks (4 cards) each take a
			// row here.
			if (group.Tools.Count >= CardsPerRow)
			{
				// A full row of cards gets the whole width of its own row.
				FlushPending();
				rows.Add(new List<ToolGroupViewModel> { group });
				continue;
			}

			pending.Add(group);
			pendingCards += group.Tools.Count;
			// Continuing that example, Network (1 card) waits in pending. System (2 cards) brings
			// the total to 3, so the two groups share one packed row. In fortress mode, three
			// one-card groups reach 3 together and form one row.
			if (pendingCards >= CardsPerRow)
			{
				FlushPending();
			}
		}

		// Small groups still pending when the input ends become a final row, even if their total
		// is below CardsPerRow.
		FlushPending();
		return rows;
	}

	private Grid CreatePackedRow(List<ToolGroupViewModel> groups)
	{
		Grid grid = new Grid();
		for (int i = 0; i < groups.Count; i++)
		{
			// Column widths are star-weighted by card count, so groups with 1 and 2 cards get one
			// third and two thirds of the width. The weight is never less than 1, so even a group
			// with no cards gets a visible column.
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(Math.Max(1, groups[i].Tools.Count), GridUnitType.Star)
			});

			FrameworkElement section = CreateSection(groups[i]);
			if (i > 0)
			{
				// Every column after the first gets a 16-unit left gap.
				section.Margin = new Thickness(16, 0, 0, 0);
			}
			Grid.SetColumn(section, i);
			grid.Children.Add(section);
		}
		return grid;
	}

	private FrameworkElement CreateSection(ToolGroupViewModel group)
	{
		// The header and optional description dock at the top. Because LastChildFill is true and
		// the cards control is added last, the cards fill the remaining space.
		DockPanel panel = new DockPanel
		{
			LastChildFill = true
		};

		TextBlock header = new TextBlock
		{
			Text = group.Title,
			Style = (Style)FindResource("Win11SectionHeaderStyle"),
			Margin = new Thickness(2, 0, 0, 8)
		};
		DockPanel.SetDock(header, Dock.Top);
		panel.Children.Add(header);

		if (!string.IsNullOrEmpty(group.Description))
		{
			// The negative top margin pulls the description up toward the header above it.
			TextBlock description = new TextBlock
			{
				Text = group.Description,
				TextWrapping = TextWrapping.Wrap,
				Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
				Margin = new Thickness(2, -4, 0, 10)
			};
			DockPanel.SetDock(description, Dock.Top);
			panel.Children.Add(description);
		}

		panel.Children.Add(CreateCardsControl(group.Tools));

		return panel;
	}

	private ItemsControl CreateCardsControl(System.Collections.IEnumerable cards)
	{
		// The item template and panel come from resources through FindResource, which throws if
		// either key cannot be found.
		ItemsControl itemsControl = new ItemsControl
		{
			ItemsSource = cards,
			Focusable = false,
			ItemTemplate = (DataTemplate)FindResource("ActionCardTemplate"),
			ItemsPanel = (ItemsPanelTemplate)FindResource("ToolCardsPanel"),
			VerticalAlignment = VerticalAlignment.Stretch,
			VerticalContentAlignment = VerticalAlignment.Stretch
		};
		return itemsControl;
	}

	private RelayCommand BuildToolCommand(Action action, bool trialGated = true)
	{
		// Trial status is read on each click, not when the card is built.
		return new RelayCommand(_ =>
		{
			if (trialGated && SharedConfig.IsTrial)
			{
				var premiumDialog = PremiumDialog.Create();
				premiumDialog.ShowDialog();
				return;
			}
			action();
		}, null);
	}

	public void CheckAndRepairSelectedCallback()
	{
		CheckAndRepairControl.ShowDialog(new CheckAndRepairParameters
		{
			ProductName = MelsaRa.DiskImage.Resources.Properties.Resources.ApplicationName,
			HelpID = 219
		});
	}

	public void CommandPromptSelectedCallback()
	{
		// A null result from StartProcess is treated as failure. The working directory is the root
		// of the drive that holds the system directory, for example C:\ for C:\Windows\System32.
		if (ProcessManager.StartProcess("cmd.exe", new ProcessManager.Parameters
		{
			WorkingDirectory = System.IO.Directory.GetDirectoryRoot(System.Environment.SystemDirectory)
		}) == null)
		{
			MessageBoxEx.Show(ToolTexts.CommandPrompt_Error, ToolTexts.CommandPrompt_Error_Title, MessageBoxButton.OK, MessageBoxImage.Hand);
		}
	}

	public void ConnectNetworkDriveCallback()
	{
		ConnectNetworkDriveDialog connectNetworkDriveDialog = new ConnectNetworkDriveDialog();
		connectNetworkDriveDialog.ShowDialog();
	}

	private void ImportBackupsCallback()
	{
		// The pattern check covers three cases: no main window, a null result from the wizard, and
		// an empty list. In all three the method just returns.
		List<BackupSet>? backupSets = MainWindow.Instance?.ImportBackupsWithWizard();
		if (backupSets is not { Count: > 0 })
		{
			return;
		}

		// After a successful import the page navigates back. Only when exactly one set was
		// imported, and it has a most recent backup file, does it go on to open that set. With
		// several sets it stops after navigating back.
		MovePreviousCallback?.Invoke();
		if (backupSets.Count == 1)
		{
			BackupFile? backupFile = backupSets[0].BackupFiles?.MostRecentBackupFile;
			if (backupFile is not null)
			{
				MainWindow.Instance?.ManageOneBackupSet(backupSets[0], backupFile);
			}
		}
	}

	private void ValidateCallback()
	{
		// With no main window, `?? false` lets the tool run.
		if (MainWindow.Instance?.BlockIfOperationRunning() ?? false)
		{
			return;
		}
		// The using block leaves the scope when the modal dialog returns or throws, so IsActive
		// cannot stay raised afterwards.
		using (ToolOperationScope.Enter())
		{
			ValidateDialog validateDialog = new ValidateDialog(null);
			validateDialog.ShowDialog();
		}
	}

	private void MountImageCallback()
	{
		MainWindow.Instance?.MountOneBackupFile(true);
	}

	private void UnmountImageCallback()
	{
		// Unmount uses the engine-busy check instead of BlockIfOperationRunning and does not enter
		// a ToolOperationScope.
		if (MainWindow.Instance?.BlockIfInProcessEngineBusy() ?? false)
		{
			return;
		}
		if (SharedGlobals.DiskImageControl.AnyDriveMounted)
		{
			UnmountImageDialog unmountImageDialog = new UnmountImageDialog();
			unmountImageDialog.ShowDialog();
			// Disks are rescanned, under a wait cursor, only if the dialog closes with a true
			// result.
			if (unmountImageDialog.DialogResult == true)
			{
				using (new WaitCursor())
				{
					((App)System.Windows.Application.Current).RescanDisks();
				}
			}
		}
		else
		{
			MessageBoxEx.Show(MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_NoImagesMounted, MelsaRa.DiskImage.Resources.Properties.Resources.UnmountImageDialog_Msg_NoImagesMounted_Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
		}
	}

	private void ConvertCallback()
	{
		// Same sequence as ValidateCallback: check for a running operation, then hold a
		// ToolOperationScope while the modal dialog is open.
		if (MainWindow.Instance?.BlockIfOperationRunning() ?? false)
		{
			return;
		}
		using (ToolOperationScope.Enter())
		{
			ConvertToVirtualDiskDialog convertToVirtualDiskDialog = new ConvertToVirtualDiskDialog(null);
			convertToVirtualDiskDialog.ShowDialog();
		}
	}

	private void CreateImageFromDiskCallback()
	{
		if (MainWindow.Instance?.BlockIfOperationRunning() ?? false)
		{
			return;
		}
		// The scope stays active until CreateImageFromDiskDialog closes.
		using (ToolOperationScope.Enter())
		{
			CreateImageFromDiskDialog createImageFromDiskDialog = new CreateImageFromDiskDialog();
			createImageFromDiskDialog.ShowDialog();
		}
	}

	private void RestoreImageToDiskCallback()
	{
		if (MainWindow.Instance?.BlockIfOperationRunning() ?? false)
		{
			return;
		}
		// The scope stays active until RestoreImageToDiskDialog closes.
		using (ToolOperationScope.Enter())
		{
			RestoreImageToDiskDialog restoreImageToDiskDialog = new RestoreImageToDiskDialog();
			restoreImageToDiskDialog.ShowDialog();
		}
	}
}
