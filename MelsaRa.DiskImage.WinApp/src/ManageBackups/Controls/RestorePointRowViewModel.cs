/*
 * Builds one display row for a backup version in a restore point list. The constructor computes
 * all texts, flags and commands once, from the BackupFileViewModel and the optional action
 * delegates. A version that is missing from its primary location but can be restored from the
 * second copy is marked OnlyInSecondCopy instead of unavailable. The second-copy choice then
 * steers SourceFile and NeedsDownload, and whether properties and operations are allowed. Commands
 * exist only for the delegates that were passed in. Their CanExecute reads the live flags, so
 * changing UseSecondCopy changes their state on the next requery.
 */
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Backup.History;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.Shared.Lib.UI.Converter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RelayCommand = MelsaRa.DiskImage.WinApp.UI.Main.Support.RelayCommand;
using R = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.ManageBackups.Controls;

public class RestorePointRowViewModel
{
	public BackupFileViewModel File { get; }

	public bool IsLatest { get; }

	public bool IsBaseBackup { get; }

	public bool IsFirstInList { get; }

	public bool IsLastInList { get; }

	public bool IsUnavailable { get; }

	public bool IsGone { get; }

	/// <summary>
	/// Only a version whose file is deleted or missing may have its entry removed.
	/// </summary>
	public bool CanRemoveEntry => IsGone;

	public string DateText { get; }

	public string TimeText { get; }

	public string SizeText { get; }

	public string FileName { get; }

	public string BackupTypeText { get; }

	public string BackupTypeDetail { get; }

	public string BadgeText { get; }

	public bool ShowLatestBadge => IsLatest;

	public bool HasValidReport { get; }

	public RowStatus Status { get; }

	public string UnavailableHint { get; } = string.Empty;

	public ICommand ViewPropertiesCommand { get; }

	/// <summary>
	/// Needs an available version that restores from its primary file. ViewPropertiesCommand uses
	/// this as its CanExecute.
	/// </summary>
	public bool CanShowProperties
	{
		get
		{
			if (!IsUnavailable)
			{
				return !RestoresFromSecondCopy;
			}
			return false;
		}
	}

	public bool OnlyInSecondCopy { get; }

	/// <summary>
	/// A choice of source is offered only when the version is available, is not limited to the
	/// second copy, and its backup file allows restoring from the second copy.
	/// </summary>
	public bool CanChooseSource
	{
		get
		{
			if (!IsUnavailable && !OnlyInSecondCopy)
			{
				return File.BackupFile.CanRestoreFromSecondCopy;
			}
			return false;
		}
	}

	/// <summary>
	/// OnlyInSecondCopy forces the second copy whatever UseSecondCopy says.
	/// </summary>
	public bool RestoresFromSecondCopy
	{
		get
		{
			if (!OnlyInSecondCopy)
			{
				return UseSecondCopy;
			}
			return true;
		}
	}

	public bool UseSecondCopy { get; set; }

	public BackupFile SourceFile
	{
		get
		{
			if (!RestoresFromSecondCopy)
			{
				return File.BackupFile;
			}
			// CopyFile stays null until the owner sets it. It is returned as it is whenever the
			// second copy is the source.
			return CopyFile;
		}
	}

	public BackupFile CopyFile { get; set; }

	public bool CopyOpenFailed { get; set; }

	/// <summary>
	/// False when the backup file has no parent backup set.
	/// </summary>
	public bool IsCloudCopy => File.BackupFile.ParentBackupSet?.SecondCopy.IsCloud ?? false;

	public string DownloadFolder { get; set; }

	public CancellationTokenSource Downloading { get; set; }

	/// <summary>
	/// A selected cloud second copy with DownloadFolder still null needs a download. Once the
	/// folder is set, or with a local copy or the primary file, no download is needed.
	/// </summary>
	public bool NeedsDownload
	{
		get
		{
			if (RestoresFromSecondCopy && IsCloudCopy)
			{
				return DownloadFolder == null;
			}
			return false;
		}
	}

	public IReadOnlyList<string> DownloadedFiles { get; set; } = Array.Empty<string>();

	public string DownloadProgressText { get; set; } = string.Empty;

	public ICommand ValidateCommand { get; }

	public ICommand MountCommand { get; }

	public ICommand ConvertCommand { get; }

	/// <summary>
	/// Uses the same rule as CanShowProperties. This is the CanExecute for the validate, mount and
	/// convert commands.
	/// </summary>
	public bool CanRunOperations
	{
		get
		{
			if (!IsUnavailable)
			{
				return !RestoresFromSecondCopy;
			}
			return false;
		}
	}

	public string CheckedText { get; }

	public bool IsChecked { get; }

	public string RunStatusText { get; } = string.Empty;

	public bool HasRunStatus => !string.IsNullOrEmpty(RunStatusText);

	public bool IsRunFailed { get; }

	public bool IsRunWarning { get; }

	public ICommand ViewReportCommand { get; }

	/// <summary>
	/// True only when a viewReport delegate was passed in.
	/// </summary>
	public bool HasReport => ViewReportCommand != null;

	public RestorePointRowViewModel(BackupFileViewModel file, bool isLatest, bool isBaseBackup, bool isFirstInList, bool isLastInList, bool isUnavailable = false, Action viewProperties = null, Action validate = null, Action mount = null, Action convert = null, StatusEnum? runStatus = null, Action viewReport = null)
	{
		File = file;
		IsLatest = isLatest;
		IsBaseBackup = isBaseBackup;
		IsFirstInList = isFirstInList;
		IsLastInList = isLastInList;
		// A version counts as OnlyInSecondCopy only when the caller marked it unavailable, its
		// file was not deleted, and the second copy can restore it. In that case IsUnavailable
		// stays false.
		OnlyInSecondCopy = isUnavailable && !file.BackupFile.FileDeleted && file.BackupFile.CanRestoreFromSecondCopy;
		IsUnavailable = isUnavailable && !OnlyInSecondCopy;
		// Computed apart from isUnavailable, so a deleted or missing file counts as gone even when
		// the caller marked the version available.
		IsGone = file.BackupFile.FileDeleted || file.BackupFile.IsFileMissing;
		if (IsGone)
		{
			BackupSettings backupSettings;
			switch (file.BackupFile.DeletionReason)
			{
				case MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile.DeletionReasonType.RetentionPolicy:
					backupSettings = file.BackupFile.ParentBackupSet?.BackupSettings;
					// The hint names the history rule only when settings exist and the effective
					// retention mode is History. Otherwise the generic retention text is used.
					UnavailableHint = ((backupSettings == null || backupSettings.RetentionPolicy.EffectiveMode != MelsaRa.DiskImage.Contracts.Retention.RetentionMode.History) ? R.ManageOneBackup_Version_Gone_RetentionPolicy : string.Format(R.ManageOneBackup_Version_Gone_History, HistoryOptions.Describe(backupSettings).Description));
					break;
				case MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile.DeletionReasonType.UserRequest:
					UnavailableHint = R.ManageOneBackup_Version_Gone_UserRequest;
					break;
				case MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile.DeletionReasonType.CancelledRun:
					UnavailableHint = R.ManageOneBackup_Version_Gone_CancelledRun;
					break;
				case MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile.DeletionReasonType.FailedRun:
				// A superseded base gets the same hint as a failed run.
				case MelsaRa.DiskImage.Shared.Logic.Backup.BackupFile.DeletionReasonType.BaseSuperseded:
					UnavailableHint = R.ManageOneBackup_Version_Gone_FailedRun;
					break;
				default:
					UnavailableHint = R.ManageOneBackup_Version_Gone_Unknown;
					break;
			}
		}
		else if (IsUnavailable)
		{
			// The offline hint applies only to unavailable rows that are neither gone nor
			// restorable from the second copy.
			UnavailableHint = R.ManageOneBackup_Version_Offline;
		}
		// Without a backup time, the date shows a dash and the time stays empty.
		DateText = file.BackupTime?.ToString("d") ?? "—";
		TimeText = file.BackupTime?.ToString("HH:mm:ss") ?? string.Empty;
		// A null result from the converter becomes an empty string.
		SizeText = Converter.ConvertBytes(file.Size, 2, true) ?? string.Empty;
		FileName = file.DisplayName ?? string.Empty;
		string text = file.BackupStrategyShort ?? string.Empty;
		// Both branches show the short strategy text. Only a base backup adds the bracketed
		// base-image detail.
		if (isBaseBackup)
		{
			BackupTypeText = text;
			BackupTypeDetail = "(" + R.ManageOneBackup_Badge_BaseImage + ")";
		}
		else
		{
			BackupTypeText = text;
			BackupTypeDetail = string.Empty;
		}
		// The badge text is always set. ShowLatestBadge decides whether it appears.
		BadgeText = R.ManageOneBackup_Badge_LatestVersion;
		// A missing report counts as not valid.
		HasValidReport = file.BackupFile.Report?.IsValid ?? false;
		if (viewProperties != null)
		{
			ViewPropertiesCommand = new RelayCommand(delegate
			{
				viewProperties();
			}, (object _) => CanShowProperties);
		}
		if (validate != null)
		{
			ValidateCommand = new RelayCommand(delegate
			{
				validate();
			}, (object _) => CanRunOperations);
		}
		if (mount != null)
		{
			MountCommand = new RelayCommand(delegate
			{
				mount();
			}, (object _) => CanRunOperations);
		}
		if (convert != null)
		{
			ConvertCommand = new RelayCommand(delegate
			{
				convert();
			}, (object _) => CanRunOperations);
		}
		if (runStatus.HasValue)
		{
			IsRunFailed = runStatus == StatusEnum.Error;
			IsRunWarning = runStatus == StatusEnum.Warning;
			// Any status other than Warning or Error shows the succeeded text.
			RunStatusText = ((runStatus == StatusEnum.Warning) ? R.Activity_Status_Warning : ((runStatus == StatusEnum.Error) ? R.Activity_Status_Failed : R.Activity_Status_Succeeded));
		}
		if (viewReport != null)
		{
			// This command has no CanExecute predicate, so it is always enabled.
			ViewReportCommand = new RelayCommand(delegate
			{
				viewReport();
			});
		}
		DateTime? lastValidatedUtc = file.BackupFile.LastValidatedUtc;
		IsChecked = lastValidatedUtc.HasValue;
		// A stored validation time is converted from UTC to local time and formatted as a short
		// date inside the checked text. Without one, the not-checked text is shown.
		CheckedText = ((!lastValidatedUtc.HasValue) ? R.ManageOneBackup_Version_NotChecked : string.Format(R.ManageOneBackup_Version_Checked, lastValidatedUtc.Value.ToLocalTime().ToString("d")));
		// File statuses other than Warning and Error map to Ok.
		Status = (file.BackupFile.FileStatus switch
		{
			StatusEnum.Warning => RowStatus.Warning,
			StatusEnum.Error => RowStatus.Error,
			_ => RowStatus.Ok,
		});
	}
}
