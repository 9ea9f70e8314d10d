/*
 * Shows the live progress and then the outcome of a backup, restore or disk clone inside a wizard
 * page. Everything is driven by one shared status object (ProgressStatus), which one of
 * InitBackup, InitRestore or InitClone must create before anything else works. After Init, a
 * one-second timer and the status object's PropertyChanged both call UpdateStatus, which moves to
 * the UI thread and refreshes the hero card, the detail and progress rows and the classic
 * label/value pairs; a separate probe on the timer thread samples the growing backup file size. A
 * service process can feed progress, verification results and second-copy uploads through the
 * public Apply and Report methods instead of the local engine. FinishRun ends the run: it stops
 * the timer, writes the report, switches the view to its completed state and offers follow-up
 * steps, while Cleanup, also run on Unloaded, releases the timer, status and upload subscriptions
 * once.
 */
using Microsoft.Win32;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Enums;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Scheduling;
using MelsaRa.DiskImage.Shared.Logic.Status;
using MelsaRa.DiskImage.Shared.Logic.Support;
using MelsaRa.DiskImage.Shared.Recovery;
using MelsaRa.DiskImage.Shared.Report;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.ManageBackups;
using MelsaRa.DiskImage.WinApp.UI.Recovery.Services;
using MelsaRa.DiskImage.WinApp.UI.Restore.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Backup.Controls;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Globalization;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using Trans = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    /// <summary>
    /// Interaction logic for BackupAndRestoreProgressControl.xaml
    /// </summary>
    public partial class BackupAndRestoreProgressControl : BaseControl
    {
        /// <summary>
        /// Registers Mode as a dependency property so it can be set or bound from XAML; a control
        /// where it is never set reports ModeEnum.None.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register(nameof(Mode),
                typeof(ModeEnum), typeof(BackupAndRestoreProgressControl),
                new PropertyMetadata(ModeEnum.None));

        public enum ModeEnum
        {
            None,
            Backup,
            Restore
        };

        /// <summary>
        /// CLR wrapper over ModeProperty; reads and writes go through the dependency property
        /// system, so bindings and styles see the same value.
        /// </summary>
        public ModeEnum Mode
        {
            get => (ModeEnum)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        /// <summary>
        /// Footer buttons are built in code by BuildWizardActions rather than declared in XAML;
        /// they only reach the wizard once the run is over, through GetWizardActions.
        /// </summary>
        private Button OpenTargetFolder;
        private Button ShowImageInfoButton;
        private StackPanel _completedActions;
        /// <summary>
        /// Report written for this run by _FinishRun; Init resets it so a reused control does not
        /// show a previous run's report.
        /// </summary>
        private ReportFile? _runReport;
        private Operation? _serviceVerification; // set once verification=service is engaged
        private bool _serviceVerificationSettled;       // guards the service's verify transition
        private const ulong HardlyChangedShareOfProcessed = 200; // < 0.5% written counts as hardly changed
        private SecondCopyResult? _secondCopyResult;    // outcome of a possible mirror to another destination
        private IReadOnlyList<string> _sourcesSkipped;   // the backup completed but left sources out
        private string? _secondCopyUploadingTo;          // destination whose upload the second copy handed over, if any
        private bool _compactHooked;                    // one-time hook for compact-height layout changes
        private const int CompactHintMaxShowings = 3;    // per-step cap for compact next-steps hints
        /// <summary>
        /// Set by InitBackup or InitRestore and left null for clones; many checks below rely on
        /// that null to tell a clone apart.
        /// </summary>
        private BackupSet BackupSet;
        private BackupFile BackupFile;
        /// <summary>
        /// Starts true because the control opens on a running operation; _FinishRun flips it to
        /// false and _IsCloseVisible to true, which also makes GetWizardActions hand out the footer
        /// buttons.
        /// </summary>
        private bool _IsCancelVisible = true;
        private bool _IsCloseVisible;
        /// <summary>
        /// The single source of progress data; each Init method replaces it and Cleanup sets it
        /// back to null, so every reader null-checks it.
        /// </summary>
        private StatusBase ProgressStatus;
        /// <summary>
        /// Ticks once a second on a thread-pool thread, which is why its handler only samples the
        /// file size itself and posts the rest to the dispatcher.
        /// </summary>
        private System.Timers.Timer Timer;
        /// <summary>
        /// Raised while SetTaskText sets the checkbox from the backup settings, so the Changed
        /// handler neither writes the same value back nor notifies the main window.
        /// </summary>
        private bool _suppressValidationToggle;
        /// <summary>
        /// UTC time when the remaining-time estimate first dropped to LowEstimationThresholdSeconds
        /// or below; cleared whenever the estimate rises again or disappears.
        /// </summary>
        private DateTime? _estimationBelowThresholdSince;
        /// <summary>
        /// Item name last reported by the service; shown in the device row only when it differs
        /// from the current drive.
        /// </summary>
        private string? _rawDeviceItem;
        /// <summary>
        /// Set by FinishRun and Cleanup; once true, queued UpdateStatus calls do nothing, so the
        /// final view is not overwritten by a late tick.
        /// </summary>
        private bool _isFinished = false;
        private bool _cleanedUp;
        /// <summary>
        /// Bound in the constructor to the details list and rebuilt by InitializeDetailRows; the
        /// typed fields below keep references into it for later updates.
        /// </summary>
        internal ObservableCollection<OperationDetailRow> DetailRows { get; } = new();
        /// <summary>
        /// Bound to the live progress list; most of its rows are hidden again when the run
        /// finishes.
        /// </summary>
        internal ObservableCollection<OperationDetailRow> ProgressRows { get; } = new();
        /// <summary>
        /// Typed handles into DetailRows, created by InitializeDetailRows; they are null before
        /// that runs, hence the null checks wherever they are updated.
        /// </summary>
        private OperationDetailRow? _detailDescriptionRow;
        private OperationDetailRow? _detailSourceRow;
        private OperationDetailRow? _detailTargetRow;
        private OperationDetailRow? _detailBaseFilenameRow;
        private OperationDetailRow? _detailBackupStrategyRow;
        private OperationDetailRow? _detailImageTypeRow;
        private OperationDetailRow? _detailCompressionRow;
        private OperationDetailRow? _detailImageFormatRow;
        private OperationDetailRow? _detailEncryptionRow;
        private OperationDetailRow? _detailSizeOfBackupRow;
        /// <summary>
        /// Typed handles into ProgressRows, created by InitializeDetailRows and null until then.
        /// </summary>
        private OperationDetailRow? _progressCurrentDriveRow;
        private OperationDetailRow? _progressDeviceRow;
        private OperationDetailRow? _progressCurrentFolderRow;
        private OperationDetailRow? _progressCurrentFileRow;
        private OperationDetailRow? _progressFilesRestoredRow;
        private OperationDetailRow? _progressBytesProcessedRow;
        private OperationDetailRow? _progressEstimatedSizeRow;
        private OperationDetailRow? _progressWriteSpeedRow;
        private OperationDetailRow? _progressReadSpeedRow;
        private OperationDetailRow? _progressElapsedTimeRow;
        private OperationDetailRow? _progressEstimatedTimeRow;
        private OperationDetailRow? _progressEstimatedFinishRow;
        private OperationDetailRow? _progressWrittenRow;
        /// <summary>
        /// Path of the backup file being written; the timer probe reads its size, and it stays null
        /// for restores and clones, so no sampling happens for them.
        /// </summary>
        private string? _writtenBytesProbePath;
        /// <summary>
        /// Last file size seen by the probe and the UTC ticks of that reading; written on the timer
        /// thread and read on the UI thread, always through Interlocked so the 64-bit values stay
        /// whole.
        /// </summary>
        private long _writtenBytesSample;
        private long _writtenBytesSampleTicks;
        /// <summary>
        /// 1 while a probe is running, 0 otherwise; lets an overlapping timer tick skip instead of
        /// reading the file a second time at once.
        /// </summary>
        private int _writtenBytesProbeRunning;
        /// <summary>
        /// Turns the sampled file sizes into current and average write speeds; InitBackup replaces
        /// it so a new run starts without old samples.
        /// </summary>
        private WriteRateMeter _writeRateMeter = new();
        private long? _writtenBackupFileSize;           // final size of the written backup file

        /// <summary>
        /// Pack URI base inside the shared images assembly; the operation icons and result overlays
        /// below are all resolved from it.
        /// </summary>
        private const string ArtworkBase = "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/tiles/";
        private const string IconBackupPC = ArtworkBase + "pc-56.png";
        private const string IconBackupDrives = ArtworkBase + "drive-56.png";
        private const string IconBackupFiles = ArtworkBase + "files-56.png";
        private const string IconRestore = ArtworkBase + "restore-56.png";
        private const string IconClone = ArtworkBase + "clone-56.png";
        private const string BadgeOkayUri = ArtworkBase + "result-okay-overlay-56.png";
        private const string BadgeWarningUri = ArtworkBase + "result-warning-overlay-56.png";
        private const string BadgeErrorUri = ArtworkBase + "result-error-overlay-56.png";

        private OperationDetailRow? _detailSecondCopyRow;
        private string? _secondCopyDestination;          // destination of the second copy, once announced
        private string? _secondCopyStateText;            // latest displayed second-copy text
        private ScheduleStatusCache? _followedUploads;   // rendezvous bookkeeping of a service-side second copy
        private string? _uploadJobId;                    // job whose result holds the upload's outcome
        private SecondCopyOutcomeDto? _secondCopyProgress; // latest fan-out of a service-side plan
        /// <summary>
        /// Set by SuppressShutdownOption; once true, ShowShutdownButton always hides the shutdown
        /// checkbox.
        /// </summary>
        private bool _shutdownOptionSuppressed;
        /// <summary>
        /// An estimate of this many seconds or fewer counts as nearly done; once it has stayed that
        /// low for longer than FinalizingTransitionSeconds, the remaining time is replaced by a
        /// finalizing text.
        /// </summary>
        private const long LowEstimationThresholdSeconds = 5;
        private const double FinalizingTransitionSeconds = 10;
        /// <summary>
        /// Last drive seen by UpdateVolumeProgress and the running count of drive changes, used to
        /// number volumes in the hero card.
        /// </summary>
        private string _volumeKey;
        private int _volumeOrdinal;
        /// <summary>
        /// Set by ApplyOperationIcon together with the hero image, so both show the same bitmap.
        /// </summary>
        public ImageSource? OperationIcon { get; private set; }
        /// <summary>
        /// Mirrors the hero status pill, so callers read the same text the user sees; empty while
        /// the pill does not exist.
        /// </summary>
        public string CurrentActionText => HeroStatusText?.Text ?? string.Empty;

        /// <summary>
        /// Raised whenever the content stack's height changes, once HookContentHeight has attached
        /// to it, so a host window can resize to fit.
        /// </summary>
        internal event System.EventHandler? ContentHeightChanged;

        /// <summary>
        /// Hooks height tracking first so that the layout change caused by collapsing or expanding
        /// reaches ContentHeightChanged.
        /// </summary>
        internal void SetDetailsCollapsed(bool collapsed)
        {
            HookContentHeight();

            DetailsSection.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        internal bool IsDetailsCollapsed => DetailsSection.Visibility != Visibility.Visible;

        /// <summary>
        /// Jumps to the top and hides the scroll bar so it does not flicker in and out while the
        /// host animates the height.
        /// </summary>
        internal void BeginHeightAnimation()
        {
            _ScrollViewer.ScrollToTop();
            _ScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        }

        /// <summary>
        /// Compact layouts keep the bar hidden; the full layout lets it appear when the content
        /// overflows.
        /// </summary>
        internal void EndHeightAnimation(bool compact)
        {
            _ScrollViewer.VerticalScrollBarVisibility = compact
                ? ScrollBarVisibility.Hidden
                : ScrollBarVisibility.Auto;
        }

        /// <summary>
        /// Keeps the left, top and right margins and either drops the bottom margin in compact mode
        /// or mirrors the top one, e.g. a top of 16 gives a bottom of 16.
        /// </summary>
        internal void SetCompactInset(bool compact)
        {
            var margin = ContentStack.Margin;

            ContentStack.Margin = new Thickness(
                margin.Left,
                margin.Top,
                margin.Right,
                compact ? 0 : margin.Top);
        }

        internal void SetPageInset()
        {
            ContentStack.Margin = new Thickness(0);
        }

        /// <summary>
        /// Returns how many device-independent pixels the content needs beyond the visible
        /// viewport, leaving out the collapsible details section. Example: content 412.3 with 120
        /// of visible details gives 292.3, rounded up to 293; with a viewport of 250 the result is
        /// 43, and a negative result means spare room.
        /// </summary>
        internal double GetCompactHeightDelta()
        {
            HookContentHeight();

            // DesiredSize comes from the last measure pass, so the value reflects the most recent
            // layout rather than a fresh measurement.
            var contentHeight = ContentStack.DesiredSize.Height;

            if (DetailsSection.Visibility == Visibility.Visible)
                contentHeight -= DetailsSection.DesiredSize.Height;

            return Math.Ceiling(contentHeight) - _ScrollViewer.ActualHeight;
        }

        /// <summary>
        /// Attaches the SizeChanged handler only on the first call; both SetDetailsCollapsed and
        /// GetCompactHeightDelta call this, and a second hook would raise the event twice per
        /// change.
        /// </summary>
        private void HookContentHeight()
        {
            if (_compactHooked)
                return;

            _compactHooked = true;

            ContentStack.SizeChanged += (_, e) =>
            {
                if (e.HeightChanged)
                    ContentHeightChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Prefers the report created by this run; for backups it falls back to the report already
        /// attached to the backup file, while restores and clones without a run report get none.
        /// </summary>
        private ReportFile? ReportToShow => _runReport ?? (ProgressStatus?.BaseOperation.IsBackup == true ? BackupFile?.Report : null);

        /// <summary>
        /// Builds the completed-state footer with the open-folder and image-info buttons, both
        /// collapsed until UpdateButtons decides which apply.
        /// </summary>
        private void BuildWizardActions()
        {
            OpenTargetFolder = MakeFooterButton(Trans.Button_OpenTargetFolder, Button_OpenTargetFolder_Click);
            OpenTargetFolder.Margin = new Thickness(0, 0, FinalizingTransitionSeconds, 0);
            OpenTargetFolder.Visibility = Visibility.Collapsed;

            ShowImageInfoButton = MakeFooterButton(Trans.Button_ShowImageInfo, Button_ShowImageInfo_Click);
            ShowImageInfoButton.Margin = new Thickness(0, 0, FinalizingTransitionSeconds, 0);
            ShowImageInfoButton.Visibility = Visibility.Collapsed;

            _completedActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            _completedActions.Children.Add(OpenTargetFolder);
            _completedActions.Children.Add(ShowImageInfoButton);
        }

        /// <summary>
        /// The style is set by resource reference, so a theme switch restyles the button without
        /// rebuilding it.
        /// </summary>
        private Button MakeFooterButton(string content, RoutedEventHandler onClick)
        {
            var button = new Button { Content = content, VerticalAlignment = VerticalAlignment.Center };
            button.SetResourceReference(StyleProperty, "AppSecondaryButtonStyle");
            button.Click += onClick;

            return button;
        }

        /// <summary>
        /// While the operation runs, the wizard shows no extra actions; after _FinishRun the footer
        /// panel is returned.
        /// </summary>
        public override FrameworkElement? GetWizardActions()
        {
            if (_IsCancelVisible)
                return null;

            return _completedActions;
        }

        public BackupAndRestoreProgressControl()
        {
            // InitializeComponent must run first because BuildWizardActions and the ItemsSource
            // assignments touch named elements.
            InitializeComponent();

            BuildWizardActions();

            // In fortress mode the open-folder button is disabled as well as collapsed;
            // UpdateButtons sets only its Visibility later, so disabling keeps it from being
            // usable either way.
            if (SharedConfig.IsFortressMode)
            {
                OpenTargetFolder.Visibility = Visibility.Collapsed;
                OpenTargetFolder.IsEnabled = false;
            }

            OperationDetailsItems.ItemsSource = DetailRows;
            ProgressInfoItems.ItemsSource = ProgressRows;

            // Unloaded triggers Cleanup so the timer and event subscriptions do not outlive the
            // control; Cleanup ignores repeated calls.
            Unloaded += (_, _) => Cleanup();
        }

        /// <summary>
        /// Prepares the control for a backup: drive or computer scopes get an image-backup status,
        /// every other scope a file-backup status, and both are told whether a verify pass is
        /// expected.
        /// </summary>
        public void InitBackup(BackupSet backupSet, BackupFile newBackupFile)
        {
            BackupSet = backupSet;
            BackupFile = newBackupFile;

            if (BackupSet.IsBackupScopeDrivesOrComputer)
            {
                ProgressStatus = new StatusImageBackup(BackupSet.ID, BackupSet.MinimumSpaceRequired.GetValueOrDefault())
                {
                    TargetFilename = newBackupFile.Filename,
                    ImageFormat = BackupSet.BackupSettings.ImageFormat,
                    VerifyExpected = BackupSet.BackupSettings.ValidateBackups
                };
            }
            else
            {

                ProgressStatus = new StatusFileBackup(BackupSet.ID, BackupSet.MinimumSpaceRequired.GetValueOrDefault())
                {
                    TargetFilename = newBackupFile.Filename,
                    VerifyExpected = BackupSet.BackupSettings.ValidateBackups
                };
            }

            // Hotplug takes precedence over background mode when both apply; see
            // DetermineInitiationSource.
            ProgressStatus.InitiationSource = DetermineInitiationSource(backupSet);
            // Resets the service-verification pair so a control reused for another backup can
            // start and settle its own Validate operation.
            _serviceVerification = null;
            _serviceVerificationSettled = false;

            // Passed before Init so the status object already knows which disks were left out when
            // the first update renders.
            ProgressStatus.ReportSourceDisksLeftOut(newBackupFile.SourceDisksLeftOut);
            // Points the file-size probe at this backup's target file and drops write-rate samples
            // from any earlier run.
            _writtenBytesProbePath = newBackupFile.Filename;
            _writeRateMeter = new();

            TargetText.Text = newBackupFile.Filename;
            BaseFilenameText.Text = newBackupFile.BaseFilename;

            Init();
        }

        /// <summary>
        /// Hotplug-triggered sets count as automatic even when the app runs in the background;
        /// otherwise background means remote and anything else manual.
        /// </summary>
        private static InitiationSource DetermineInitiationSource(BackupSet backupSet)
        {
            if (backupSet.IsHotplug)
                return InitiationSource.Automatic;
            else if (App.RunInBackground)
                return InitiationSource.Remote;
            else
                return InitiationSource.Manual;
        }

        /// <summary>
        /// Prepares the control for a restore: drive or PC restores use an image-restore status,
        /// any other event a file-restore status, both sized by the caller's estimate.
        /// </summary>
        public void InitRestore(BackupSet backupSet, BackupFile backupFileToRestore, ulong estimatedSizeToProcess,
            ManageBackups.BackupSetEventEnum backupSetEventEnum, string targetFolder)
        {
            BackupSet = backupSet;
            BackupFile = backupFileToRestore;

            if (backupSetEventEnum is BackupSetEventEnum.RestoreDrives or BackupSetEventEnum.RestorePC)
            {
                ProgressStatus = new StatusImageRestore(BackupSet.ID, estimatedSizeToProcess)
                {
                    BackupFilenameToRestoreFrom = backupFileToRestore.Filename
                };
                // A static handler, so the image-restore engine reaches this control's dialog when
                // it needs a target volume size; the control initialised last is the one that
                // answers.
                StatusImageRestore.DefineTargetVolumeSizeHandler = HandleDefineTargetVolumeSize;
            }
            else
            {
                ProgressStatus = new StatusFileRestore(BackupSet.ID, estimatedSizeToProcess)
                {
                    BackupFilenameToRestoreFrom = backupFileToRestore.Filename
                };
            }

            // The target folder replaces TargetText only when it is non-empty; otherwise the
            // existing text stays.
            if (targetFolder != null && !string.IsNullOrEmpty(targetFolder))
                TargetText.Text = targetFolder;

            SourceText.Text = backupFileToRestore.Filename;

            Init();
        }

        /// <summary>
        /// Clones have no backup set or file; only the total size of the source disks is known up
        /// front.
        /// </summary>
        public void InitClone(ulong sizeOfSourceDisks)
        {
            ProgressStatus = new StatusClone(sizeOfSourceDisks);

            Init();
        }

        /// <summary>
        /// Shared tail of the three Init methods. The order matters: the hero card and detail rows
        /// must exist before SetTaskText fills them, and the PropertyChanged subscription and the
        /// timer start before the first UpdateStatus so no change is missed.
        /// </summary>
        private void Init()
        {
            // Nothing can be shown without a status object, e.g. if Init is reached before any
            // Init method created one.
            if (ProgressStatus == null)
                return;

            _runReport = null;

            // Engine prompts are routed to this control's dialogs; like the volume-size handler
            // these are static, so the most recently initialised control answers them.
            EngineConfirmationPrompts.ConfirmationHandler = HandleEngineConfirmation;
            EngineConfirmationPrompts.MissingImagePartPathProvider = HandleLocateMissingImagePart;

            SetTitleCallback?.Invoke(ProgressStatus.CurrentOperation.ToString(), string.Empty, false);

            SetupHeroCard();
            InitializeDetailRows();
            DetailCardsGrid.Visibility = Visibility.Visible;
            ShowControls();
            ProgressStatus.PropertyChanged += ProgressStatus_PropertyChanged;

            // 1000 ms interval; each tick samples the written size and schedules a UI refresh.
            Timer = new(1000);
            Timer.Elapsed += TimerElapsed;
            Timer.Start();

            SetTaskText();
            // The shutdown checkbox is offered only if the base operation is one of the kinds
            // ShowShutdownButton accepts.
            ShowShutdownButton(true, ProgressStatus.BaseOperation);
            UpdateStatus();
        }

        public event System.EventHandler<Contracts.Engine.OperationStatus>? StatusUpdated;

        // lowers the shared status model onto the same Contracts.Engine.OperationStatus the service progress uses
        private void RaiseStatusSnapshot()
        {
            // No work when nobody listens, and no snapshot can be built after Cleanup has cleared
            // the status.
            if (StatusUpdated == null || ProgressStatus == null)
                return;

            // Restores of either kind map to Restore, clones to Clone and everything else to
            // Backup; the snapshot always reports a running, non-terminal job because UpdateStatus
            // raises it only while _isFinished is false. Missing overall progress becomes 0, and
            // the item is the current drive, else the current file.
            var snapshot = new Contracts.Engine.OperationStatus
            {
                Kind = ProgressStatus is StatusImageRestore or StatusFileRestore ? Contracts.Engine.OperationKind.Restore
                     : ProgressStatus is StatusClone ? Contracts.Engine.OperationKind.Clone
                     : Contracts.Engine.OperationKind.Backup,
                State = Contracts.Engine.EngineJobState.Running,
                PercentComplete = ProgressStatus.AllPhasesProgress ?? 0,
                ItemName = ProgressStatus.CurrentDrive ?? ProgressStatus.CurrentFile,
                Action = HeroStatusText.Text,
                IsRunning = true,
                IsTerminal = false,
                SupportsDetach = false
            };

            // Raised from inside UpdateStatus's dispatcher callback, so handlers run on the UI
            // thread.
            StatusUpdated(this, snapshot);
        }

        /// <summary>
        /// Entry point for progress reported by the service process; it may arrive on any thread,
        /// so the work is posted to the dispatcher and dropped if Cleanup has already run.
        /// </summary>
        public void ApplyServiceProgress(Contracts.Engine.OperationStatus status)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (ProgressStatus == null)
                    return;

                // Kept raw so UpdateDeviceRow can show the service's item name next to the mapped
                // current drive.
                _rawDeviceItem = status.ItemName;

                var phase = MapServicePhase(status.Phase);
                var secondCopyPhase = phase == PhaseEnum.SecondCopy;
                var verifying = phase is PhaseEnum.VerifyingBackupFile or PhaseEnum.RestoreImageVerifyingBackupFile;

                // the second copy is not a progress of its own: phase, percentage and status line become a
                // view onto the fan-out, so the bar keeps climbing while a remote destination is uploading
                ProgressStatus.ApplyExternalProgress(status.PercentComplete, phase,
                    secondCopyPhase ? null : status.BytesProcessed,
                    secondCopyPhase ? null : status.ItemName, status.EtaSeconds);

                // Once the second copy or verification has started, the backup data is fixed, so
                // the verify-after-backup choice is locked.
                if (secondCopyPhase)
                {
                    ValidateAfterBackupCheckBox.IsEnabled = false;

                    ShowSecondCopyProgress(status);
                }

                if (verifying)
                {
                    ValidateAfterBackupCheckBox.IsEnabled = false;

                    // Creates the local Validate operation the first time a verifying phase
                    // arrives; later verifying updates find it already set and return.
                    BeginServiceVerification();
                }
            });
        }

        // the service verifies the written file as its own step; the window still needs the Validate
        // operation at the gate to hold its verified outcome until the service's result arrives
        private void BeginServiceVerification()
        {
            // One verification per backup: skipped if one is already running, if the service's
            // result has already settled it, or if the run is not a backup.
            if (_serviceVerification != null || _serviceVerificationSettled || ProgressStatus?.BaseOperation.IsBackup != true)
                return;

            // File backups validate the backup file, image backups validate the image.
            _serviceVerification = new Operation(ProgressStatus is StatusFileBackup
                ? Operation.OperationEnum.ValidateBackup
                : Operation.OperationEnum.ValidateImage);

            ProgressStatus.StartOperation(_serviceVerification);
        }

        // the service's verification outcome settles the Validate operation here
        public void ReportServiceVerification(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult taskResult)
        {
            // Accepts only the first verification result of a backup run; any later one is
            // ignored.
            if (_serviceVerificationSettled || ProgressStatus?.BaseOperation.IsBackup != true)
                return;

            // If the service verified without ever sending a verifying phase, the operation is
            // started here so that a successful, uncancelled result with validation enabled is
            // still recorded; failed or cancelled results without one are not.
            if (_serviceVerification == null && taskResult.Success && !taskResult.Cancelled && (BackupSet?.BackupSettings.ValidateBackups ?? false))
                BeginServiceVerification();

            // Set before finishing so a verifying phase posted later finds the flag and does not
            // start a second operation.
            _serviceVerificationSettled = true; // drops a late service phase arriving after its outcome

            // A Validate operation exists only if a verifying phase arrived or the start above
            // ran; without one there is nothing to finish.
            if (_serviceVerification != null)
                ProgressStatus.FinishOperation(new OperationTaskResult(_serviceVerification, taskResult));
        }

        // the service drives the same backup pipeline, so its phase strings mirror the shared status
        // phases; the second copy is the service's own post-phase
        private PhaseEnum MapServicePhase(string? servicePhase)
        {
            // Exact, case-sensitive match; the second copy has no counterpart among the local
            // phases.
            if (servicePhase == "SecondCopy")
                return PhaseEnum.SecondCopy;

            // Any phase name containing "Validat" in any case, e.g. "Validating" or "VALIDATION",
            // counts as verification; null does not.
            var validate = servicePhase != null
                           && servicePhase.Contains("Validat", StringComparison.OrdinalIgnoreCase);

            // The status type decides the phase: file backups verify or save, restores always map
            // to restoring whatever the service says, and image backups and clones fall into the
            // last arm, so "Validating" on an image backup becomes
            // RestoreImageVerifyingBackupFile.
            return ProgressStatus switch
            {
                StatusFileBackup => validate ? PhaseEnum.VerifyingBackupFile : PhaseEnum.SavingBackupFile,
                StatusImageRestore => PhaseEnum.RestoreImageRestoring,
                StatusFileRestore => PhaseEnum.RestoreFileRestoring,
                _ => validate ? PhaseEnum.RestoreImageVerifyingBackupFile : PhaseEnum.SavingBackupFile
            };
        }

        /// <summary>
        /// Status changes can come from an engine thread; UpdateStatus posts to the dispatcher, so
        /// this handler does no UI work itself.
        /// </summary>
        private void ProgressStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateStatus();
        }

        /// <summary>
        /// Runs on a thread-pool thread: the file probe happens here, off the UI thread, while the
        /// display refresh is only queued.
        /// </summary>
        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SampleWrittenBytes();
            UpdateStatus();
        }

        // the probe runs on the timer thread, off the UI thread, and samples the current size
        // together with the time of the sample for the throughput estimate
        private void SampleWrittenBytes()
        {
            // Read once into a local so the probe works on one path throughout, whatever happens
            // to the field meanwhile.
            var path = _writtenBytesProbePath;
            if (string.IsNullOrEmpty(path))
                return;

            // Atomically claims the probe flag; if a previous tick is still reading the file, this
            // tick gives up instead of waiting.
            if (Interlocked.CompareExchange(ref _writtenBytesProbeRunning, 1, 0) != 0)
                return;

            try
            {
                var fileInfo = new FileInfo(path);
                // Only an existing file updates the sample, so until the engine creates it the
                // sample stays 0 and the written row stays hidden.
                if (fileInfo.Exists)
                {
                    Interlocked.Exchange(ref _writtenBytesSample, fileInfo.Length);
                    Interlocked.Exchange(ref _writtenBytesSampleTicks, DateTime.UtcNow.Ticks);
                }
            }
            catch
            {
                // the file may be gone or briefly locked; keep the last good sample
            }
            finally
            {
                // Releasing in finally keeps the probe usable after an exception.
                Interlocked.Exchange(ref _writtenBytesProbeRunning, 0);
            }
        }

        /// <summary>
        /// Forwarded from the caller's operation pipeline; once any validation starts, the
        /// verify-after-backup checkbox is locked.
        /// </summary>
        public void StartOperation(Operation operation)
        {
            ProgressStatus?.StartOperation(operation);

            if (operation.IsValidate)
                DisableValidationToggle();
        }

        /// <summary>
        /// Forwards the finished operation to the status object, whose PropertyChanged then
        /// refreshes the view.
        /// </summary>
        public void FinishOperation(OperationTaskResult operationTaskResult)
        {
            ProgressStatus?.FinishOperation(operationTaskResult);
        }

        /// <summary>
        /// Called when an incremental backup could not be made and a full one is written instead;
        /// the status records the failed attempt first.
        /// </summary>
        public void ApplyIncrementalFallbackToFull(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult failedIncremental)
        {
            ProgressStatus?.ReportIncrementalFallbackToFull(failedIncremental);

            if (ProgressStatus?.BaseOperation.IsBackup != true || BackupSet == null || BackupFile == null)
                return;

            // BackupFile now describes a full backup, so the strategy text and the base filename
            // are refreshed; an empty base filename hides both its label pair and its detail row.
            SetBackupStrategyText();
            BaseFilenameText.Text = BackupFile.BaseFilename;
            ShowControl(BaseFilenameLabel, BaseFilenameText, string.IsNullOrEmpty(BaseFilenameText.Text) == false);

            if (_detailBaseFilenameRow is not null)
                _detailBaseFilenameRow.IsVisible = string.IsNullOrEmpty(BaseFilenameText.Text) == false;
        }

        public void ReportDeletionOfBackupFile(string filename)
        {
            ProgressStatus?.ReportDeletionOfBackupFile(filename);
        }

        /// <summary>
        /// Kept so TransitionToCompletedState can turn a failed or cancelled second copy into a
        /// warning headline.
        /// </summary>
        public void ReportSecondCopy(SecondCopyResult result, string destination)
        {
            _secondCopyResult = result;

            ProgressStatus?.ReportSecondCopy(result, destination);

            ShowSecondCopyResult(result, destination);
        }

        /// <summary>
        /// A non-null list, even an empty one, later marks the backup as completed with sources
        /// skipped; an empty list shows a generic no-details text.
        /// </summary>
        public void ReportSourcesSkipped(IReadOnlyList<string> details)
        {
            _sourcesSkipped = details;

            ProgressStatus?.ReportSourcesSkipped(details);
        }

        /// <summary>
        /// Records that the backup finished while its copy keeps uploading; the completed headline
        /// then names that destination, and the upload is followed through the schedule status
        /// cache.
        /// </summary>
        public void ReportSecondCopyUploading(string destination, SecondCopyUpload? upload = null, string? jobId = null)
        {
            _secondCopyUploadingTo = destination;

            ProgressStatus?.ReportSecondCopyUploading(destination);

            FollowUpload(destination, upload, jobId);
        }

        /// <summary>
        /// Only once a destination is known does ShowSecondCopyState write anything; until then
        /// every second-copy text is dropped.
        /// </summary>
        public void AnnounceSecondCopy(string destination)
        {
            _secondCopyDestination = destination;

            ShowSecondCopyState(Trans.ProgressControl_SecondCopy_Pending);
        }

        /// <summary>
        /// The row takes any text already recorded, so a second-copy message that arrived before
        /// the rows were built still shows.
        /// </summary>
        private void AddSecondCopyRow()
        {
            _detailSecondCopyRow = new OperationDetailRow(
                Trans.ProgressControl_SecondCopy,
                _secondCopyStateText ?? string.Empty,
                _secondCopyStateText != null);

            DetailRows.Add(_detailSecondCopyRow);
        }

        /// <summary>
        /// True only during the second-copy phase while the service reports that the destination is
        /// not reachable yet; it hides the time estimate and switches the headline.
        /// </summary>
        private bool IsSecondCopyWaiting => ProgressStatus?.Phase == PhaseEnum.SecondCopy
                                            && (_secondCopyProgress?.WaitingForDestination ?? false);

        /// <summary>
        /// Keeps the service's fan-out details for the bar label and headline; a waiting
        /// destination gets its own text and no percentage.
        /// </summary>
        private void ShowSecondCopyProgress(Contracts.Engine.OperationStatus status)
        {
            _secondCopyProgress = status.SecondCopy;

            if (_secondCopyProgress?.WaitingForDestination ?? false)
            {
                ShowSecondCopyState(Trans.ProgressControl_SecondCopy_Waiting);

                Logging.Internals.Log?.Debug("Progress window: second copy waits for its destination");

                return;
            }

            // Clamped to 0–100 and truncated, e.g. 47.8 becomes "47" and 104.2 becomes "100".
            var ofAll = ((int)Math.Clamp(status.PercentComplete, 0, 100)).ToString(CultureInfo.CurrentCulture);

            ShowSecondCopyState(Trans.ProgressControl_SecondCopy_Copying, ofAll);

            Logging.Internals.Log?.Debug($"Progress window: second copy {status.PercentComplete:0.0} % " +
                                         $"(file {_secondCopyProgress?.FileNumber?.ToString(CultureInfo.InvariantCulture) ?? "?"} of " +
                                         $"{_secondCopyProgress?.FileCount?.ToString(CultureInfo.InvariantCulture) ?? "?"}, " +
                                         $"{(_secondCopyProgress?.IsVerifyingFile == true ? "verifying" : "copying")}, " +
                                         $"file bytes {_secondCopyProgress?.Progress?.BytesProcessed ?? 0})");
        }

        /// <summary>
        /// Per-file text when the service reports both file number and count, with the template
        /// filled by e.g. 2, 5 and the file name; trailing colons and spaces are trimmed so an
        /// empty file name leaves no dangling separator. Without those numbers the label names the
        /// destination, or falls back to the bare row caption.
        /// </summary>
        private string SecondCopyBarLabel
        {
            get
            {
                var progress = _secondCopyProgress;
                if (progress?.FileNumber is { } number && progress.FileCount is { } count)
                {
                    var template = progress.IsVerifyingFile
                        ? Trans.ProgressControl_SecondCopy_BarVerifyingFile
                        : Trans.ProgressControl_SecondCopy_BarCopyingFile;

                    return string.Format(CultureInfo.CurrentCulture, template, number, count, progress.CurrentFileName ?? string.Empty)
                        .TrimEnd(':', ' ');
                }

                // The caption is trimmed of both the ASCII and the full-width colon, so a
                // localized caption ending in either reads as a plain label.
                return _secondCopyDestination == null
                    ? Trans.ProgressControl_SecondCopy.TrimEnd(':', '：', ' ')
                    : string.Format(CultureInfo.CurrentCulture, Trans.ProgressControl_SecondCopy_BarLabel, _secondCopyDestination);
            }
        }

        /// <summary>
        /// The waiting headline is used while IsSecondCopyWaiting holds; the destination comes from
        /// the announcement, else from the service's plan, else stays empty.
        /// </summary>
        private string SecondCopyHeadline
        {
            get
            {
                var template = IsSecondCopyWaiting
                    ? Trans.ProgressControl_SecondCopy_WaitingHeadline
                    : Trans.ProgressControl_SecondCopy_Headline;

                return string.Format(CultureInfo.CurrentCulture, template, _secondCopyDestination ?? _secondCopyProgress?.DestinationPath ?? string.Empty);
            }
        }

        /// <summary>
        /// A completed copy with a non-empty file list shows the summary followed by each copied
        /// file on its own line; every other outcome, including completion without files, shows a
        /// one-line state text.
        /// </summary>
        private void ShowSecondCopyResult(SecondCopyResult result, string destination)
        {
            // Keeps an earlier announced destination; the reported one fills in only when none was
            // announced, which also lets ShowSecondCopyState write.
            _secondCopyDestination ??= destination;

            if (result.State == SecondCopyState.Completed && result.CopiedFiles is { Count: > 0 } copiedFiles)
            {
                ShowSecondCopyText(
                    string.Format(CultureInfo.CurrentCulture, Trans.ProgressControl_SecondCopy_CopiedFiles, _secondCopyDestination, copiedFiles.Count) +
                    Environment.NewLine +
                    string.Join(Environment.NewLine, copiedFiles));
            }
            else
            {
                ShowSecondCopyState(StateTemplate(result.State, uploaded: false));
            }
        }

        /// <summary>
        /// Shows the upload state at once, using an empty upload (zero counts, no names) for the
        /// progress text when none was passed, then subscribes to the schedule status cache for
        /// further updates.
        /// </summary>
        private void FollowUpload(string destination, SecondCopyUpload? upload, string? jobId)
        {
            _secondCopyDestination ??= destination;

            ShowSecondCopyState(Trans.ProgressControl_SecondCopy_Uploading, (upload ?? new SecondCopyUpload(0, 0, null, null)).ProgressText);

            // A second call, or a missing cache, only updates the text; the first subscription and
            // its job id are kept.
            if (_followedUploads != null || App.ScheduleStatusCache is not { } cache)
                return;

            _uploadJobId = jobId;
            _followedUploads = cache;
            cache.SecondCopyUploadsChanged += OnSecondCopyUploadsChanged;
        }

        /// <summary>
        /// Raised by the schedule status cache, possibly on a background thread, so UI changes are
        /// posted to the dispatcher.
        /// </summary>
        private void OnSecondCopyUploadsChanged(object? sender, SecondCopyUploadsChangedEventArgs change)
        {
            if (BackupSet is not { } backupSet || _followedUploads is not { } cache)
                return;

            // The end of this set's upload unsubscribes first, so no later progress text
            // overwrites the outcome, and then looks up how it ended.
            if (change.Ended.Contains(backupSet.ID))
            {
                StopFollowingUpload();

                // Fire-and-forget: the lookup handles its own errors and posts its result to the
                // UI.
                _ = ShowUploadOutcomeAsync(backupSet);
            }
            else if (cache.GetSecondCopyUpload(backupSet.ID) is { } upload)
            {
                Dispatcher.BeginInvoke(() => ShowSecondCopyState(Trans.ProgressControl_SecondCopy_Uploading, upload.ProgressText));
            }
        }

        /// <summary>
        /// Settles the displayed outcome of a finished upload. The engine's job record is asked
        /// first and only a settled result counts; otherwise the set's latest second-copy result is
        /// used if it belongs to this backup file, compared case-insensitively. If neither yields a
        /// state, a neutral upload-ended text is shown.
        /// </summary>
        private async Task ShowUploadOutcomeAsync(BackupSet backupSet)
        {
            SecondCopyState? state = null;

            if (_uploadJobId != null)
            {
                try
                {
                    // ConfigureAwait(false) lets the rest run off the UI thread, which is why the
                    // final text goes through the dispatcher.
                    var outcome = (await App.Engine.GetJobAsync(_uploadJobId).ConfigureAwait(false))?.SecondCopy;

                    if (outcome?.IsSettled == true)
                        state = outcome.State;
                }
                catch (Exception exc)
                {
                    Logging.Internals.Log?.Debug($"Progress window: the outcome of the upload of job {_uploadJobId} could not be read: {exc.Message}");
                }
            }

            if (state is null && BackupFile?.Filename is { } backupFilename
                && backupSet.LatestSecondCopyResult is { } completed
                && string.Equals(completed.BackupFilename, backupFilename, StringComparison.OrdinalIgnoreCase))
            {
                state = completed.State;
            }

            Dispatcher.BeginInvoke(() => ShowSecondCopyState(
                state is { } settled ? StateTemplate(settled, uploaded: true) : Trans.ProgressControl_SecondCopy_UploadEnded, null));
        }

        /// <summary>
        /// Completed reads as uploaded or copied depending on the path, cancelled has its own text,
        /// and every other state reads as failed.
        /// </summary>
        private static string StateTemplate(SecondCopyState state, bool uploaded) => state switch
        {
            SecondCopyState.Completed => uploaded ? Trans.ProgressControl_SecondCopy_Uploaded : Trans.ProgressControl_SecondCopy_Copied,
            SecondCopyState.Cancelled => Trans.ProgressControl_SecondCopy_Cancelled,
            _ => Trans.ProgressControl_SecondCopy_Failed
        };

        /// <summary>
        /// Formats the template with the destination as {0} and the detail as {1}; nothing is shown
        /// before a destination is known.
        /// </summary>
        private void ShowSecondCopyState(string template, string? detail = null)
        {
            if (_secondCopyDestination == null)
                return;

            ShowSecondCopyText(string.Format(CultureInfo.CurrentCulture, template, _secondCopyDestination, detail));
        }

        /// <summary>
        /// The text is stored even when the row does not exist yet, so AddSecondCopyRow can pick it
        /// up later.
        /// </summary>
        private void ShowSecondCopyText(string text)
        {
            _secondCopyStateText = text;

            if (_detailSecondCopyRow != null)
            {
                _detailSecondCopyRow.Value = _secondCopyStateText;
                _detailSecondCopyRow.IsVisible = true;
            }
        }

        /// <summary>
        /// Repeated calls do nothing; only the first call after FollowUpload unsubscribes and
        /// clears the cache reference.
        /// </summary>
        private void StopFollowingUpload()
        {
            if (_followedUploads is { } cache)
            {
                cache.SecondCopyUploadsChanged -= OnSecondCopyUploadsChanged;
                _followedUploads = null;
            }
        }

        /// <summary>
        /// Asks for confirmation before cancelling, with texts matching the running operation;
        /// returns true without asking when that operation is none of backup, restore, validation
        /// or clone.
        /// </summary>
        public bool AskUserForCancel()
        {
            try
            {
                // Pauses the status object's timer while the question is open; the finally block
                // resumes it on every path, including the early return of false.
                ProgressStatus?.StopTimer();

                string messageTemplate = null;
                string messageTemplateTitle = null;
                // The first matching kind, checked on the current rather than the base operation,
                // picks the question and its title.
                if (ProgressStatus?.CurrentOperation.IsBackup ?? false)
                {
                    messageTemplate = Trans.ProgressControl_Backup_Cancel_AreYouSure;
                    messageTemplateTitle = Trans.ProgressControl_Backup_Cancel_AreYouSure_Title;
                }
                else if (ProgressStatus?.CurrentOperation.IsRestore ?? false)
                {
                    messageTemplate = Trans.ProgressControl_Restore_Cancel_AreYouSure;
                    messageTemplateTitle = Trans.ProgressControl_Restore_Cancel_AreYouSure_Title;
                }
                else if (ProgressStatus?.CurrentOperation.IsValidate ?? false)
                {
                    messageTemplate = Trans.ProgressControl_Validation_Cancel_AreYouSure;
                    messageTemplateTitle = Trans.ProgressControl_Validation_Cancel_AreYouSure_Title;
                }
                else if (ProgressStatus?.CurrentOperation.IsCloneDisk ?? false)
                {
                    messageTemplate = Trans.ProgressControl_Clone_Cancel_AreYouSure;
                    messageTemplateTitle = Trans.ProgressControl_Clone_Cancel_AreYouSure_Title;
                }

                if (messageTemplate != null && messageTemplateTitle != null)
                {
                    var mResult = MessageBoxEx.Show(messageTemplate,
                        messageTemplateTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (mResult != MessageBoxResult.Yes)
                        return false;
                }

                return true;
            }
            finally
            {
                ProgressStatus?.ContinueTimer();
            }
        }

        /// <summary>
        /// Marks the run finished and stops the timer before rendering the final state, so no
        /// queued refresh overwrites it; the return value tells the caller whether the user asked
        /// for a shutdown afterwards.
        /// </summary>
        public bool FinishRun(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult taskResult)
        {
            _isFinished = true;
            Timer?.Stop();

            _FinishRun(taskResult);

            return IsShutdownAfterFinishedEnabled;
        }

        /// <summary>
        /// Tears down once: the timer, the upload subscription and the status subscription are
        /// released, the rows emptied and ProgressStatus set to null, after which updates and
        /// service callbacks do nothing.
        /// </summary>
        public void Cleanup()
        {
            if (_cleanedUp)
                return;

            _cleanedUp = true;

            if (Timer != null)
            {
                Timer.Stop();
                Timer.Elapsed -= TimerElapsed;
                Timer.Dispose();
                Timer = null;
            }

            _isFinished = true;

            StopFollowingUpload();

            if (ProgressStatus != null)
            {
                ProgressStatus.PropertyChanged -= ProgressStatus_PropertyChanged;

                ProgressStatus = null;
            }

            DetailRows.Clear();
            ProgressRows.Clear();
        }

        /// <summary>
        /// Renders the end of a run. Order matters: the phase is fixed and the status finished
        /// first, the service is told before the possibly slow report, and the backup size is read
        /// before TransitionToCompletedState, which needs it for the incremental note.
        /// </summary>
        private void _FinishRun(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult taskResult)
        {
            _estimationBelowThresholdSince = null;

            if (ProgressStatus != null)
            {
                // Cancellation is checked first, so a cancelled result is shown as cancelled
                // whatever its success flag says.
                if (taskResult.Cancelled)
                {
                    ProgressStatus.Phase = PhaseEnum.Cancelled;
                }
                else if (taskResult.Success)
                {
                    ProgressStatus.Phase = PhaseEnum.Success;
                }
                else if (!taskResult.Success)
                {
                    ProgressStatus.Phase = PhaseEnum.Failed;
                }

                ProgressStatus.Finish(taskResult);

                // notify the service before report generation, which can be slow, so it knows the phase is terminal
                var sw = Stopwatch.StartNew();
                MainWindow.Instance?.SendFinished(ProgressStatus.Phase);
                Logging.Internals.Log?.Info($"SendFinished (pipe notification) completed in {sw.ElapsedMilliseconds}ms");

                // Reports are written only when the backup set enables them and the engine
                // returned a filename; the report then goes to the backup file for backups, to
                // this run and to the set's report list.
                if ((BackupSet?.BackupSettings.ReportEnabled ?? false) && taskResult.Filename != null)
                {
                    var sw2 = Stopwatch.StartNew();
                    if (ProgressStatus.SaveReport(ProgressStatus.BaseOperation, taskResult.Filename))
                    {
                        var report = new ReportFile(ProgressStatus.ReportFile, ProgressStatus.InitiationSource)
                        {
                            OperationKind = ProgressStatus.BaseOperation.OperationKind
                        };
                        if (ProgressStatus.BaseOperation.IsBackup && BackupFile != null)
                        {
                            BackupFile.Report = report;
                        }
                        _runReport = report;
                        BackupSet?.Reports.Add(report);
                    }
                    Logging.Internals.Log?.Info($"Report generation completed in {sw2.ElapsedMilliseconds}ms");
                }
                else if (BackupSet == null && ProgressStatus.BaseOperation.OperationKind == Operation.OperationEnum.CloneDisk)
                {
                    // Clones have no set, so their report is always attempted and kept in the
                    // global operation reports; a missing filename is passed as empty.
                    if (ProgressStatus.SaveReport(ProgressStatus.BaseOperation, taskResult.Filename ?? string.Empty))
                    {
                        _runReport = new ReportFile(ProgressStatus.ReportFile, ProgressStatus.InitiationSource)
                        {
                            OperationKind = ProgressStatus.BaseOperation.OperationKind
                        };
                        SharedConfig.GlobalSettings.OperationReports.Add(_runReport);
                    }
                }
            }

            // Error details are shown for failures but not for cancellations.
            if (!taskResult.Cancelled && taskResult.HasErrorInformation)
            {
                UpdateErrorInformationText(taskResult.ErrorInformation);
            }

            UpdateDurationText();
            UpdateBytesProcessedText();
            // The open-folder button also needs success; the image-info button depends only on
            // whether a report exists.
            UpdateButtons(taskResult.Success);

            // A finished, uncancelled run always shows 100 % even if the last progress update was
            // lower; cancelled runs keep their last value.
            if (!taskResult.Cancelled)
            {
                if (ProgressStatus != null)
                    ProgressStatus.AllPhasesProgress = 100;

                UpdateProgressBarValues(100, null);

                if (ProgressStatus?.BaseOperation.IsBackup ?? false)
                {
                    UpdateSizeOfBackup();
                }
            }

            ShowControls(finished: true);
            ShowShutdownButton(false);
            DisableValidationToggle();

            TransitionToCompletedState(taskResult);
            UpdateNextStepsPanel(taskResult);

            // Flipping these makes the wizard offer Close instead of Cancel and pick up the footer
            // buttons once UpdateButtonsCallback asks it to refresh.
            _IsCancelVisible = false;
            _IsCloseVisible = true;
            UpdateButtonsCallback?.Invoke();
        }

        /// <summary>
        /// A false showTargetPathButton hides the folder button even when a target is known.
        /// </summary>
        private void UpdateButtons(bool showTargetPathButton)
        {
            OpenTargetFolder.Visibility = IsTargetFolderValid && showTargetPathButton ? Visibility.Visible : Visibility.Collapsed;
            ShowImageInfoButton.Visibility = ReportToShow != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Posted to the dispatcher because StartOperation may be called off the UI thread.
        /// </summary>
        private void DisableValidationToggle()
        {
            Dispatcher.BeginInvoke(() => ValidateAfterBackupCheckBox.IsEnabled = false);
        }

        /// <summary>
        /// User toggles write straight into the backup set's settings and notify the main window;
        /// programmatic changes are filtered out by _suppressValidationToggle.
        /// </summary>
        private void ValidateAfterBackupCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressValidationToggle)
                return;

            var isChecked = ValidateAfterBackupCheckBox.IsChecked == true;

            if (BackupSet != null)
                BackupSet.BackupSettings.ValidateBackups = isChecked;

            MainWindow.Instance?.OnVerifyAfterBackupChanged(isChecked);
        }

        /// <summary>
        /// Picks the final headline, tone and badge. For successful backups the first matching
        /// issue wins: skipped sources, then a failed or cancelled second copy, then a fallback to
        /// a full backup, then an upload still running, and only then plain success. It then
        /// replaces the running metrics with the completed ones and collapses the progress card.
        /// </summary>
        private void TransitionToCompletedState(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult taskResult)
        {
            var status = ProgressStatus?.BaseOperation;
            string? badgeUri;

            if (taskResult.Success)
            {
                if (status?.IsBackup == true && _sourcesSkipped != null)
                {
                    var headline = Trans.ActiveOperation_BackupCompletedSourcesSkipped;
                    SetTitleCallback?.Invoke(Trans.ActiveOperation_BackupCompleted, headline, false);
                    HeroStatusText.Text = headline;
                    ApplyHeroStatusTone(PillTone.Warning);

                    ShowWarningCard(
                        Trans.ReportDialog_Issues_SourcesSkipped,
                        string.Format(Trans.ReportDialog_Issues_SourcesSkipped_Reason,
                            _sourcesSkipped.Count > 0 ? string.Join(Environment.NewLine, _sourcesSkipped) : Trans.ReportDialog_Issues_SourcesSkipped_NoDetails));
                }
                else
                {
                    // A second-copy problem shows the cancelled headline for Cancelled and the
                    // failed one for every other state; the warning card appears only when the
                    // result carries an error text.
                    if (status?.IsBackup == true && (_secondCopyResult?.IsProblem ?? false))
                    {
                        var headline = _secondCopyResult.State == SecondCopyState.Cancelled ? Trans.ActiveOperation_BackupCompletedSecondCopyCancelled : Trans.ActiveOperation_BackupCompletedSecondCopyFailed;
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_BackupCompleted, headline, false);
                        HeroStatusText.Text = headline;
                        ApplyHeroStatusTone(PillTone.Warning);

                        if (!string.IsNullOrWhiteSpace(_secondCopyResult.Error))
                            ShowWarningCard(Trans.ReportDialog_Issues_SecondCopy, _secondCopyResult.Error);
                    }
                    else if (status?.IsBackup == true && !string.IsNullOrEmpty(BackupFile?.IncrementalFallbackReason))
                    {
                        var headline = Trans.ActiveOperation_BackupCompletedAsFull;
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_BackupCompleted, headline, false);
                        HeroStatusText.Text = headline;
                        ApplyHeroStatusTone(PillTone.Warning);

                        ShowWarningCard(Trans.ReportDialog_Issues_IncrementalFallback,
                            string.Format(Trans.ReportDialog_Issues_IncrementalFallback_Reason, BackupFile.IncrementalFallbackReason));
                    }
                    else if (status?.IsBackup == true && _secondCopyUploadingTo != null)
                    {
                        // An upload still running keeps the success tone; the headline names the
                        // destination.
                        var headline = string.Format(Trans.ActiveOperation_BackupCompletedUploadContinues, _secondCopyUploadingTo);
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_BackupCompleted, headline, false);
                        HeroStatusText.Text = headline;
                        ApplyHeroStatusTone(PillTone.Success);
                    }
                    else if (status?.IsBackup == true)
                    {
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_BackupCompleted, Trans.ActiveOperation_BackupCompletedSuccessfully, false);
                        HeroStatusText.Text = Trans.ActiveOperation_BackupCompletedSuccessfully;
                        ApplyHeroStatusTone(PillTone.Success);
                    }
                    else if (status?.IsRestore == true)
                    {
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_RestoreCompleted, Trans.ActiveOperation_RestoreCompletedSuccessfully, false);
                        HeroStatusText.Text = Trans.ActiveOperation_RestoreCompletedSuccessfully;
                        ApplyHeroStatusTone(PillTone.Success);
                    }
                    else if (status?.IsCloneDisk == true)
                    {
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_CloneCompleted, Trans.ActiveOperation_CloneCompletedSuccessfully, false);
                        HeroStatusText.Text = Trans.ActiveOperation_CloneCompletedSuccessfully;
                        ApplyHeroStatusTone(PillTone.Success);
                    }
                    else
                    {
                        // An operation of no known kind gets a generic title and keeps its current
                        // tone.
                        SetTitleCallback?.Invoke(Trans.ActiveOperation_OperationCompleted, string.Empty, false);
                        HeroStatusText.Text = Trans.ActiveOperation_OperationCompleted;
                    }
                }
            }
            else if (taskResult.Cancelled)
            {
                string title = string.Empty;

                if (status?.IsBackup == true)
                {
                    title = Trans.ActiveOperation_BackupCancelled;
                }
                else if (status?.IsRestore == true)
                {
                    title = Trans.ActiveOperation_RestoreCancelled;
                }
                else if (status?.IsCloneDisk == true)
                {
                    title = Trans.ActiveOperation_CloneCancelled;
                }

                SetTitleCallback?.Invoke(title, string.Empty, false);
                // The cancelled headline comes from the phase mapping, which _FinishRun has set to
                // Cancelled.
                HeroStatusText.Text = Phase.MapStatus(ProgressStatus?.Phase, ProgressStatus?.BaseOperation);
                ApplyHeroStatusTone(PillTone.Warning);
            }
            else // failure
            {
                string title = string.Empty;

                if (status?.IsBackup == true)
                {
                    title = Trans.ActiveOperation_BackupFailed;
                }
                else if (status?.IsRestore == true)
                {
                    title = Trans.ActiveOperation_RestoreFailed;
                }
                else if (status?.IsCloneDisk == true)
                {
                    title = Trans.ActiveOperation_CloneFailed;
                }

                // After Cleanup there is no status to name the operation, so a generic failure
                // title is used; with a status but an unknown kind, the phase mapping supplies the
                // headline below.
                if (ProgressStatus == null && string.IsNullOrEmpty(title))
                {
                    title = Trans.ActiveOperation_OperationFailed;
                }

                SetTitleCallback?.Invoke(title, string.Empty, false);
                HeroStatusText.Text = string.IsNullOrEmpty(title) && ProgressStatus != null
                    ? Phase.MapStatus(ProgressStatus.Phase, ProgressStatus.BaseOperation)
                    : title;
                ApplyHeroStatusTone(PillTone.Error);
            }

            // The classic status label and the main window receive the same final text as the hero
            // pill.
            StatusText.Text = HeroStatusText.Text;
            MainWindow.Instance?.SendStatusText(HeroStatusText.Text);

            HeroProgressBarGrid.Visibility = Visibility.Collapsed;
            HeroPercentPanel.Visibility = Visibility.Collapsed;
            HeroRunningMetricsGrid.Visibility = Visibility.Collapsed;
            HeroVolumeRow.Visibility = Visibility.Collapsed;

            HeroCompletedMetricsGrid.Visibility = Visibility.Visible;
            // Duration as hours, minutes and seconds, or "-" when no time log exists.
            HeroCompletedDuration.Text = ProgressStatus?.TimeLog?.Elapsed.ToString("hh\\:mm\\:ss") ?? "-";
            // Zero processed bytes show "-" instead of a converted size; only successful runs
            // colour the figure as success.
            HeroCompletedProcessedData.Text = (ProgressStatus?.BytesProcessedForDisplay ?? 0) > 0
                ? Converter.ConvertBytes(ProgressStatus?.BytesProcessedForDisplay ?? 0)
                : "-";
            if (taskResult.Success)
                HeroCompletedProcessedData.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "StatusSuccessBrush");
            else
                HeroCompletedProcessedData.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            HeroCompletedFinishedAt.Text = DateTime.Now.ToString("g");
            UpdateIncrementalResultNote(taskResult.Success);

            // The icon is normally set by SetupHeroCard; it is loaded here only when that left no
            // image.
            if (HeroActionImage.Source == null)
                ApplyOperationIcon();

            // Success, cancellation and failure map to the okay, warning and error overlays.
            badgeUri = taskResult.Success ? BadgeOkayUri : taskResult.Cancelled ? BadgeWarningUri : BadgeErrorUri;
            ShowHeroStatusBadge(badgeUri);

            ProgressInfoCard.Visibility = Visibility.Collapsed;
            // A zero-width spacer and column let the details card take the full width once the
            // progress card is gone.
            DetailCardsSpacer.Width = new System.Windows.GridLength(0);
            ProgressInfoColumn.Width = new System.Windows.GridLength(0);

            // With no visible detail row, the whole card grid disappears rather than showing an
            // empty card.
            var anyDetailVisible = DetailRows.Any(r => r.IsVisible);
            if (!anyDetailVisible)
            {
                DetailCardsGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Adds a note comparing what the incremental file wrote to what was read; shown only for a
        /// successful incremental backup with a base file, and only when the written size is known,
        /// non-zero and smaller than the processed amount.
        /// </summary>
        private void UpdateIncrementalResultNote(bool success)
        {
            HeroIncrementalNote.Visibility = Visibility.Collapsed;

            if (!success || ProgressStatus?.BaseOperation.IsBackup != true
                || BackupFile?.IsIncremental != true || string.IsNullOrEmpty(BackupFile.BaseFilename))
                return;

            // A missing or negative size counts as 0, which ends the method below.
            var written = (ulong)Math.Max(0L, _writtenBackupFileSize ?? 0L);
            var processed = ProgressStatus?.BytesProcessedForDisplay ?? 0;
            if (written == 0 || processed == 0 || written >= processed)
                return;

            var writtenText = Converter.ConvertBytes(written) ?? string.Empty;
            var processedText = Converter.ConvertBytes(processed) ?? string.Empty;

            // Integer division: with 100,000 MB processed the limit is 500 MB, so a 300 MB
            // increment reads as hardly changed and a 2,000 MB one as changed.
            HeroIncrementalNote.Text = written < processed / HardlyChangedShareOfProcessed
                ? string.Format(Trans.BackupResult_Incremental_HardlyChanged_Template, writtenText, processedText)
                : string.Format(Trans.BackupResult_Incremental_Changed_Template, writtenText, processedText);
            HeroIncrementalNote.Visibility = Visibility.Visible;
        }

        private void ApplyHeroStatusTone(PillTone tone)
        {
            HeroStatusText.Tone = tone;
        }

        /// <summary>
        /// Loading errors are logged and leave the badge as it was, so a missing resource does not
        /// interrupt the completion view.
        /// </summary>
        private void ShowHeroStatusBadge(string overlayUri)
        {
            try
            {
                HeroStatusBadgeIcon.Source = new BitmapImage(new Uri(overlayUri, UriKind.Absolute));
                HeroStatusBadgeIcon.Visibility = Visibility.Visible;
            }
            catch (Exception exc)
            {
                Logging.Internals.Log?.Warning("ShowHeroStatusBadge: could not load result overlay: " + exc.Message);
            }
        }

        /// <summary>
        /// Fills the classic labels, the detail rows and the hero title and subtitle from the set
        /// and file. Backups title the hero with the description, else the target path; restores
        /// prefer the target and then the source; clones use the operation name.
        /// </summary>
        private void SetTaskText()
        {
            if (!String.IsNullOrEmpty(BackupSet?.Description))
            {
                DescriptionText.Text = BackupSet?.Description;
                ShowControl(DescriptionLabel, DescriptionText, true);
                if (_detailDescriptionRow is not null)
                {
                    _detailDescriptionRow.Value = BackupSet?.Description ?? string.Empty;
                    _detailDescriptionRow.IsVisible = true;
                }
                HeroSubtitle.Text = BackupSet?.Description ?? string.Empty;
            }

            // Needs a backup status plus both set and file; image type and format are added only
            // for image backups, while strategy, compression and encryption apply to both backup
            // kinds.
            if ((ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupSet != null && BackupFile != null)
            {
                HeroTitle.Text = !string.IsNullOrEmpty(BackupSet?.Description) ? BackupSet.Description : TargetText.Text;

                if (ProgressStatus.BaseOperation.IsImageBackup)
                {
                    ImageTypeText.Text = BackupSetViewModel.GetImageTypeText(BackupSet);
                    ShowControl(ImageTypeLabel, ImageTypeText, true);
                    if (_detailImageTypeRow is not null)
                    {
                        _detailImageTypeRow.Value = ImageTypeText.Text;
                        _detailImageTypeRow.IsVisible = true;
                    }

                    ImageFormatText.Text = (BackupSetViewModel.GetImageFormatText(BackupSet.BackupSettings.ImageFormat));
                    ShowControl(ImageFormatLabel, ImageFormatText, true);
                    if (_detailImageFormatRow is not null)
                    {
                        _detailImageFormatRow.Value = ImageFormatText.Text;
                        _detailImageFormatRow.IsVisible = true;
                    }
                }

                SetBackupStrategyText();

                CompressionText.Text = (BackupSetViewModel.GetCompressionTypeText(BackupFile.Compression));
                // Compression and encryption are hidden for virtual-disk targets.
                ShowControl(CompressionLabel, CompressionText, BackupFile?.IsVirtualDisk != true);
                if (_detailCompressionRow is not null)
                {
                    _detailCompressionRow.Value = CompressionText.Text;
                    _detailCompressionRow.IsVisible = BackupFile?.IsVirtualDisk != true;
                }

                // Setting IsChecked raises the Changed handler; the flag makes it return before
                // writing the setting back.
                _suppressValidationToggle = true;
                ValidateAfterBackupCheckBox.IsChecked = BackupSet.BackupSettings.ValidateBackups;
                ValidateAfterBackupCheckBox.Visibility = Visibility.Visible;
                _suppressValidationToggle = false;

                EncryptionText.Text = (BackupFile?.IsEncrypted ?? false) ? Trans.Yes : Trans.No;
                ShowControl(EncryptionLabel, EncryptionText, BackupFile?.IsVirtualDisk != true);
                if (_detailEncryptionRow is not null)
                {
                    _detailEncryptionRow.Value = EncryptionText.Text;
                    _detailEncryptionRow.IsVisible = BackupFile?.IsVirtualDisk != true;
                }
            }

            if (!string.IsNullOrEmpty(TargetText.Text))
            {
                if (_detailTargetRow is not null)
                {
                    _detailTargetRow.Value = TargetText.Text;
                    _detailTargetRow.IsVisible = true;
                }
            }

            if (!string.IsNullOrEmpty(SourceText.Text))
            {
                if (_detailSourceRow is not null)
                {
                    _detailSourceRow.Value = SourceText.Text;
                    // The source row becomes visible only for restores, even when the text is set.
                    _detailSourceRow.IsVisible = ProgressStatus?.BaseOperation.IsRestore ?? false;
                }
            }

            if (!string.IsNullOrEmpty(BaseFilenameText.Text))
            {
                if (_detailBaseFilenameRow is not null)
                {
                    _detailBaseFilenameRow.Value = BaseFilenameText.Text;
                    _detailBaseFilenameRow.IsVisible = true;
                }
            }

            if (ProgressStatus?.BaseOperation.IsRestore ?? false)
            {
                if (!string.IsNullOrEmpty(TargetText.Text))
                    HeroTitle.Text = TargetText.Text;
                else if (!string.IsNullOrEmpty(SourceText.Text))
                    HeroTitle.Text = SourceText.Text;
            }

            if (ProgressStatus?.BaseOperation.IsCloneDisk ?? false)
            {
                HeroTitle.Text = ProgressStatus?.CurrentOperation.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Expects BackupSet and BackupFile to be set; every caller checks for them first. Its
        /// subtitle write runs after SetTaskText's, so for backups the hero subtitle ends up as the
        /// strategy text rather than the description.
        /// </summary>
        private void SetBackupStrategyText()
        {
            BackupStrategyText.Text = BackupSetViewModel.GetBackupStrategyDisplayText(BackupSet.BackupSettings.BackupStrategy, BackupFile!.IsIncremental);
            ShowControl(BackupStrategyLabel, BackupStrategyText, true);
            if (_detailBackupStrategyRow is not null)
            {
                _detailBackupStrategyRow.Value = BackupStrategyText.Text;
                _detailBackupStrategyRow.IsVisible = true;
            }
            HeroSubtitle.Text = BackupStrategyText.Text;
        }

        /// <summary>
        /// Rebuilds both row collections from scratch, so a repeated Init leaves no stale rows; all
        /// rows start empty and hidden except the source row for restores, and insertion order is
        /// display order.
        /// </summary>
        private void InitializeDetailRows()
        {
            if (ProgressStatus is null)
                return;

            var status = ProgressStatus.BaseOperation;

            DetailRows.Clear();

            _detailDescriptionRow = new OperationDetailRow(Trans.SummaryBackupControl_Description, string.Empty, false);
            DetailRows.Add(_detailDescriptionRow);

            _detailSourceRow = new OperationDetailRow(Trans.BackupAndRestoreProgressControl_Source, string.Empty, status.IsRestore);
            DetailRows.Add(_detailSourceRow);

            _detailTargetRow = new OperationDetailRow(Trans.BackupAndRestoreProgressControl_TargetPath, string.Empty, false);
            DetailRows.Add(_detailTargetRow);

            _detailBaseFilenameRow = new OperationDetailRow(Trans.BackupAndRestoreProgressControl_BaseFilename, string.Empty, false);
            DetailRows.Add(_detailBaseFilenameRow);

            _detailBackupStrategyRow = new OperationDetailRow(Trans.BackupAndRestoreProgressControl_BackupStrategy, string.Empty, false);
            DetailRows.Add(_detailBackupStrategyRow);

            _detailImageTypeRow = new OperationDetailRow(Trans.ImageType_Label, string.Empty, false);
            DetailRows.Add(_detailImageTypeRow);

            _detailCompressionRow = new OperationDetailRow(Trans.SummaryBackupControl_BackupCompression, string.Empty, false);
            DetailRows.Add(_detailCompressionRow);

            _detailImageFormatRow = new OperationDetailRow(Trans.ImageFormat_Label, string.Empty, false);
            DetailRows.Add(_detailImageFormatRow);

            _detailEncryptionRow = new OperationDetailRow(Trans.ManageOneBackupControl_Encryption, string.Empty, false);
            DetailRows.Add(_detailEncryptionRow);

            // The second-copy row sits between encryption and backup size and may start visible
            // with text recorded earlier.
            AddSecondCopyRow();

            _detailSizeOfBackupRow = new OperationDetailRow(Trans.ProgressControl_SizeOfBackup, string.Empty, false);
            DetailRows.Add(_detailSizeOfBackupRow);

            ProgressRows.Clear();

            _progressCurrentDriveRow = new OperationDetailRow(Trans.ProgressControl_CurrentDrive, string.Empty, false);
            ProgressRows.Add(_progressCurrentDriveRow);

            _progressDeviceRow = new OperationDetailRow(Trans.ProgressControl_Device, string.Empty, false);
            ProgressRows.Add(_progressDeviceRow);

            _progressCurrentFolderRow = new OperationDetailRow(Trans.ProgressControl_CurrentFolder, string.Empty, false);
            ProgressRows.Add(_progressCurrentFolderRow);

            _progressCurrentFileRow = new OperationDetailRow(Trans.ProgressControl_CurrentFile, string.Empty, false);
            ProgressRows.Add(_progressCurrentFileRow);

            _progressFilesRestoredRow = new OperationDetailRow(Trans.ProgressControl_FilesRestored, string.Empty, false);
            ProgressRows.Add(_progressFilesRestoredRow);

            _progressBytesProcessedRow = new OperationDetailRow(Trans.ProgressControl_BytesRead, string.Empty, false);
            ProgressRows.Add(_progressBytesProcessedRow);

            _progressEstimatedSizeRow = new OperationDetailRow(Trans.ProgressControl_DataToProcess, string.Empty, false);
            ProgressRows.Add(_progressEstimatedSizeRow);

            _progressWrittenRow = new OperationDetailRow(Trans.ProgressControl_WrittenToBackupFile, string.Empty, false);
            ProgressRows.Add(_progressWrittenRow);

            _progressWriteSpeedRow = new OperationDetailRow(Trans.ProgressControl_ThroughputWritingInBytesPerSecond, string.Empty, false);
            ProgressRows.Add(_progressWriteSpeedRow);

            _progressReadSpeedRow = new OperationDetailRow(Trans.ProgressControl_ThroughputReadingInBytesPerSecond, string.Empty, false);
            ProgressRows.Add(_progressReadSpeedRow);

            _progressElapsedTimeRow = new OperationDetailRow(Trans.ActiveOperation_ElapsedTime, string.Empty, false);
            ProgressRows.Add(_progressElapsedTimeRow);

            _progressEstimatedTimeRow = new OperationDetailRow(Trans.ProgressControl_EstimatedTimeLeft, string.Empty, false);
            ProgressRows.Add(_progressEstimatedTimeRow);

            _progressEstimatedFinishRow = new OperationDetailRow(Trans.ActiveOperation_EstimatedFinishTime, string.Empty, false);
            ProgressRows.Add(_progressEstimatedFinishRow);
        }

        /// <summary>
        /// Every detail row shows only with a non-empty value and only for the operation kinds it
        /// applies to; the same rules hold before and after the run.
        /// </summary>
        private void UpdateDetailRowVisibility(bool finished)
        {
            if (_detailDescriptionRow is not null)
                _detailDescriptionRow.IsVisible = !string.IsNullOrEmpty(BackupSet?.Description);

            if (_detailSourceRow is not null)
                _detailSourceRow.IsVisible = (ProgressStatus?.BaseOperation.IsRestore ?? false) && !string.IsNullOrEmpty(_detailSourceRow.Value);

            if (_detailTargetRow is not null)
                _detailTargetRow.IsVisible = !string.IsNullOrEmpty(_detailTargetRow.Value);

            if (_detailBaseFilenameRow is not null)
                _detailBaseFilenameRow.IsVisible = !string.IsNullOrEmpty(_detailBaseFilenameRow.Value);

            if (_detailBackupStrategyRow is not null)
                _detailBackupStrategyRow.IsVisible = (ProgressStatus?.BaseOperation.IsBackup ?? false) && !string.IsNullOrEmpty(_detailBackupStrategyRow.Value);

            if (_detailImageTypeRow is not null)
                _detailImageTypeRow.IsVisible = (ProgressStatus?.BaseOperation.IsImageBackup ?? false) && !string.IsNullOrEmpty(_detailImageTypeRow.Value);

            if (_detailCompressionRow is not null)
                _detailCompressionRow.IsVisible = (ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupFile?.IsVirtualDisk != true && !string.IsNullOrEmpty(_detailCompressionRow.Value);

            if (_detailImageFormatRow is not null)
                _detailImageFormatRow.IsVisible = (ProgressStatus?.BaseOperation.IsImageBackup ?? false) && !string.IsNullOrEmpty(_detailImageFormatRow.Value);

            if (_detailEncryptionRow is not null)
                _detailEncryptionRow.IsVisible = (ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupFile?.IsVirtualDisk != true && !string.IsNullOrEmpty(_detailEncryptionRow.Value);

            if (_detailSecondCopyRow is not null)
                _detailSecondCopyRow.IsVisible = !string.IsNullOrEmpty(_detailSecondCopyRow.Value);
        }

        /// <summary>
        /// Running-only rows hide when finished; elapsed time always stays, and bytes processed
        /// stays for clones and restores.
        /// </summary>
        private void UpdateProgressRowVisibility(bool finished)
        {
            // isClone covers every drive-level operation: clone, image backup and image restore,
            // all of which report a current drive.
            var isClone = (ProgressStatus?.BaseOperation.IsCloneDisk ?? false) || ((ProgressStatus?.BaseOperation.IsImageBackup ?? false) || (ProgressStatus?.BaseOperation.IsImageRestore ?? false));
            var isFile = (ProgressStatus?.BaseOperation.IsFileBackup ?? false) || (ProgressStatus?.BaseOperation.IsFileRestore ?? false);

            if (_progressCurrentDriveRow is not null)
                _progressCurrentDriveRow.IsVisible = isClone && !finished && !string.IsNullOrEmpty(_progressCurrentDriveRow.Value);

            // The device shows only when it names something other than the current drive, compared
            // case-insensitively.
            if (_progressDeviceRow is not null)
                _progressDeviceRow.IsVisible = isClone && !finished
                    && !string.IsNullOrEmpty(_progressDeviceRow.Value)
                    && !string.Equals(_progressDeviceRow.Value, _progressCurrentDriveRow?.Value, StringComparison.OrdinalIgnoreCase);

            if (_progressCurrentFolderRow is not null)
                _progressCurrentFolderRow.IsVisible = isFile && !finished && !string.IsNullOrEmpty(_progressCurrentFolderRow.Value);

            if (_progressCurrentFileRow is not null)
                _progressCurrentFileRow.IsVisible = isFile && !finished && !string.IsNullOrEmpty(_progressCurrentFileRow.Value);

            if (_progressFilesRestoredRow is not null)
                _progressFilesRestoredRow.IsVisible = (ProgressStatus?.BaseOperation.IsFileRestore ?? false) && !finished && !string.IsNullOrEmpty(_progressFilesRestoredRow.Value);

            if (_progressBytesProcessedRow is not null)
                _progressBytesProcessedRow.IsVisible = ((ProgressStatus?.BaseOperation.IsCloneDisk ?? false) || (ProgressStatus?.BaseOperation.IsRestore ?? false) || !finished) && !string.IsNullOrEmpty(_progressBytesProcessedRow.Value);

            if (_progressWrittenRow is not null)
                _progressWrittenRow.IsVisible = !finished && !string.IsNullOrEmpty(_progressWrittenRow.Value);

            if (_progressWriteSpeedRow is not null)
                _progressWriteSpeedRow.IsVisible = !finished && !string.IsNullOrEmpty(_progressWriteSpeedRow.Value);

            if (_progressReadSpeedRow is not null)
                _progressReadSpeedRow.IsVisible = !finished && !string.IsNullOrEmpty(_progressReadSpeedRow.Value);

            if (_progressElapsedTimeRow is not null)
                _progressElapsedTimeRow.IsVisible = !string.IsNullOrEmpty(_progressElapsedTimeRow.Value);

            if (_progressEstimatedTimeRow is not null)
                _progressEstimatedTimeRow.IsVisible = !finished && !string.IsNullOrEmpty(_progressEstimatedTimeRow.Value);

            if (_progressEstimatedFinishRow is not null)
                _progressEstimatedFinishRow.IsVisible = !finished && !string.IsNullOrEmpty(_progressEstimatedFinishRow.Value);
        }

        /// <summary>
        /// Finished runs hide all panels; image restores show the restoring-drive panel and VHD or
        /// VHDX image backups the creating-VHD panel; other running operations leave the panels as
        /// they were.
        /// </summary>
        private void ShowInfoPanels(bool finished)
        {

            if (finished == true)
            {
                InfoPanels.Visibility = Visibility.Collapsed;
            }
            else if (ProgressStatus?.BaseOperation.IsImageRestore ?? false)
            {
                InfoPanel_RestoringDrive.Visibility = Visibility.Visible;
                InfoPanel_CreatingVHD.Visibility = Visibility.Collapsed;
                InfoPanels.Visibility = Visibility.Visible;
            }
            else if ((ProgressStatus?.BaseOperation.IsImageBackup ?? false)
                && ProgressStatus is StatusImageBackup)
            {
                if ((ProgressStatus as StatusImageBackup)?.ImageFormat == DiskImageEAL.ImageFormat.VHDImage
                || (ProgressStatus as StatusImageBackup)?.ImageFormat == DiskImageEAL.ImageFormat.VHDXImage)
                {
                    InfoPanel_RestoringDrive.Visibility = Visibility.Collapsed;
                    InfoPanel_CreatingVHD.Visibility = Visibility.Visible;
                    InfoPanels.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Sets the classic label/value pairs from the operation kind and finished state, then
        /// delegates to the row visibility methods and the info panels; ShowControl still hides any
        /// pair whose text is empty.
        /// </summary>
        private void ShowControls(bool finished = false)
        {
            ShowControl(StatusLabel, StatusText, true);
            ShowControl(DescriptionLabel, DescriptionText, !String.IsNullOrEmpty(BackupSet?.Description));
            ShowControl(TargetLabel, TargetText, !String.IsNullOrEmpty(TargetText.Text));
            ShowControl(SourceLabel, SourceText, ProgressStatus?.BaseOperation.IsRestore ?? false);
            ShowControl(BaseFilenameLabel, BaseFilenameText, !String.IsNullOrEmpty(BaseFilenameText.Text));
            ShowControl(BackupStrategyLabel, BackupStrategyText, ProgressStatus?.BaseOperation.IsBackup ?? false);

            ShowControl(ImageTypeLabel, ImageTypeText, ProgressStatus?.BaseOperation.IsImageBackup ?? false);
            ShowControl(CompressionLabel, CompressionText, (ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupFile?.IsVirtualDisk != true);
            ShowControl(ImageFormatLabel, ImageFormatText, ProgressStatus?.BaseOperation.IsImageBackup ?? false);
            ShowControl(ValidationLabel, ValidationText, ProgressStatus?.BaseOperation.IsBackup ?? false);
            ShowControl(EncryptionLabel, EncryptionText, (ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupFile?.IsVirtualDisk != true);

            ShowControl(ProgressBarGlobalLabel, ProgressBarGlobalContent, true);

            ShowControl(CurrentDriveLabel, CurrentDriveText,
                ((ProgressStatus?.BaseOperation.IsCloneDisk ?? false) || (ProgressStatus?.BaseOperation.IsImageBackup ?? false) || (ProgressStatus?.BaseOperation.IsImageRestore ?? false))
                && !finished);

            ShowControl(CurrentFolderLabel, CurrentFolderText,
                ((ProgressStatus?.BaseOperation.IsFileBackup ?? false) || (ProgressStatus?.BaseOperation.IsFileRestore ?? false))
                && !finished);

            ShowControl(CurrentFileLabel, CurrentFileText,
                ((ProgressStatus?.BaseOperation.IsFileBackup ?? false) || (ProgressStatus?.BaseOperation.IsFileRestore ?? false))
                && !finished);

            ShowControl(DurationLabel, DurationText, true);
            ShowControl(FilesRestoredLabel, FilesRestoredText,
                (ProgressStatus?.BaseOperation.IsFileRestore ?? false) && !finished);
            ShowControl(BytesProcessedLabel, BytesProcessedText,
                (ProgressStatus?.BaseOperation.IsCloneDisk ?? false) || (ProgressStatus?.BaseOperation.IsRestore ?? false) || !finished);
            ShowControl(ThroughputWritingInBytesPerSecondLabel, ThroughputWritingInBytesPerSecondText,
                !finished);
            ShowControl(ThroughputReadingInBytesPerSecondLabel, ThroughputReadingInBytesPerSecondText,
                !finished);
            ShowControl(EstimatedTimeLeftLabel, EstimatedTimeLeftText,
                !finished);

            UpdateDetailRowVisibility(finished);
            UpdateProgressRowVisibility(finished);

            if (finished)
            {
                HeroVolumeRow.Visibility = Visibility.Collapsed;
            }

            // The error and size pairs start hidden while running; _FinishRun shows them as
            // needed.
            if (!finished)
            {
                ShowControl(ErrorInformationLabel, ErrorInformationText, false);
                ShowControl(SizeOfBackupLabel, SizeOfBackupText, false);
            }

            ShowInfoPanels(finished);
        }

        /// <summary>
        /// Both bars and the hero percentage show 0 when no value is known, and the overall value
        /// is also sent to the main window; without a main window instance nothing is updated.
        /// </summary>
        private void UpdateProgressBarValues(ulong? globalValue, ulong? localValue)
        {
            if (MainWindow.Instance == null)
                return;
            ProgressBarGlobal.Value = globalValue ?? 0;
            ProgressBarGlobal_Text.Text = string.Format(Trans.ProgressControl_ProgressPercent_Template, globalValue ?? 0);
            HeroPercentText.Text = string.Format("{0}%", globalValue ?? 0);

            ProgressBarLocal.Value = localValue ?? 0;
            ProgressBarLocal_Text.Text = string.Format(Trans.ProgressControl_ProgressPercent_Template, localValue ?? 0);

            MainWindow.Instance.SendProgress(globalValue ?? 0);
        }

        private void UpdateStatusText(string text)
        {
            StatusText.Text = text;
            HeroStatusText.Text = text;

            ShowControl(StatusLabel, StatusText, true);

            MainWindow.Instance?.SendStatusText(text);
        }

        /// <summary>
        /// The current-action chapter appears only when the phase text adds something to the
        /// headline: not during the second copy, whose headline already covers it, and not when
        /// both texts match case-insensitively.
        /// </summary>
        private void UpdateCurrentAction()
        {
            var phaseText = Phase.MapPhase(ProgressStatus?.Phase);
            HeroMetricCurrentAction.Text = !string.IsNullOrEmpty(phaseText) ? phaseText : "-";

            var hasChapter = !string.IsNullOrEmpty(phaseText)
                             && ProgressStatus?.Phase != PhaseEnum.SecondCopy
                             && !string.Equals(phaseText, HeroStatusText.Text, StringComparison.OrdinalIgnoreCase);

            HeroCurrentActionPanel.Visibility = HeroCurrentActionSeparator.Visibility = hasChapter
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateErrorInformationText(string errorInformation)
        {
            ErrorInformationText.Text = errorInformation ?? string.Empty;
            ShowControl(ErrorInformationLabel, ErrorInformationText, true);
            ErrorInfoCard.Visibility = !string.IsNullOrEmpty(errorInformation)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // shows a notice in the error card, styled as a warning
        private void ShowWarningCard(string headline, string body)
        {
            // Reuses the error card: the headline replaces the label text and, when the warning
            // brushes are found, the colours; the body then shows through
            // UpdateErrorInformationText.
            ErrorInformationLabel.Text = headline;

            if (TryFindResource("StatusWarningBrush") is Brush warningBrush)
            {
                ErrorInformationLabel.Foreground = warningBrush;
                ErrorInfoCard.BorderBrush = warningBrush;
            }

            if (TryFindResource("StatusWarningBackgroundBrush") is Brush warningBackgroundBrush)
                ErrorInfoCard.Background = warningBackgroundBrush;

            UpdateErrorInformationText(body);
        }

        /// <summary>
        /// Visibility follows the raw byte count while the text uses the display count; the
        /// data-to-process row hides when no total is known.
        /// </summary>
        private void UpdateBytesProcessedText()
        {
            var show = (ProgressStatus?.BytesProcessed ?? 0) != 0;
            if (show)
            {
                var text = Converter.ConvertBytes(ProgressStatus?.BytesProcessedForDisplay ?? 0) ?? string.Empty;
                BytesProcessedText.Text = text;
                HeroMetricValue3.Text = text;
                if (_progressBytesProcessedRow is not null)
                {
                    _progressBytesProcessedRow.Value = text;
                    _progressBytesProcessedRow.IsVisible = true;
                }
            }

            if (_progressEstimatedSizeRow is not null)
            {
                var estimatedSize = ProgressStatus?.TotalBytesToProcess ?? 0;
                _progressEstimatedSizeRow.Value = estimatedSize > 0 ? Converter.ConvertBytes(estimatedSize) ?? string.Empty : string.Empty;
                _progressEstimatedSizeRow.IsVisible = estimatedSize != 0;
            }

            ShowControl(BytesProcessedLabel, BytesProcessedText, show);
        }

        /// <summary>
        /// Shows the last probed size of the backup file; until the probe has seen a non-zero size,
        /// the row stays hidden.
        /// </summary>
        private void UpdateWrittenBytesText()
        {
            if (_progressWrittenRow is null)
                return;

            var fileSize = Interlocked.Read(ref _writtenBytesSample);
            if (fileSize > 0)
            {
                _progressWrittenRow.Value = Converter.ConvertBytes(fileSize) ?? string.Empty;
            }
            _progressWrittenRow.IsVisible = fileSize > 0;
        }

        /// <summary>
        /// For image backups the write speed is blanked during verification; otherwise, once the
        /// row has appeared it stays, and a zero rate displays "-". Clones show a speed only when
        /// it is non-zero, and other operations hide the label pair.
        /// </summary>
        private void UpdateThroughputWritingInBytesPerSecondText()
        {
            var show = false;
            if (ProgressStatus?.BaseOperation.IsImageBackup ?? false)
            {
                var throughputWritingInBytesPerSecond = (ProgressStatus as StatusImageBackup)?.ThroughputWritingInBytesPerSecond ?? 0;
                show = throughputWritingInBytesPerSecond != 0;
                var text = throughputWritingInBytesPerSecond > 0 ? string.Format(Trans.ProgressControl_Speed_Template, Converter.ConvertBytes(throughputWritingInBytesPerSecond, 2, false)) : "-";
                ThroughputWritingInBytesPerSecondText.Text = text;
                if (ProgressStatus?.Phase is PhaseEnum.VerifyingBackupFile or PhaseEnum.RestoreImageVerifyingBackupFile)
                {
                    HeroMetricValue2.Text = "-";
                    if (_progressWriteSpeedRow is not null)
                    {
                        _progressWriteSpeedRow.Value = string.Empty;
                        _progressWriteSpeedRow.IsVisible = false;
                    }
                    show = false;
                }
                else if (show || (_progressWriteSpeedRow?.IsVisible ?? false))
                {
                    HeroMetricValue2.Text = text;
                    if (_progressWriteSpeedRow is not null)
                    {
                        _progressWriteSpeedRow.Value = text;
                        _progressWriteSpeedRow.IsVisible = true;
                    }
                }
            }
            else
            {
                if (ProgressStatus?.BaseOperation.IsCloneDisk ?? false)
                {
                    show = ((ProgressStatus as StatusClone)?.ThroughputWritingInBytesPerSecond ?? 0) != 0;
                    if (show)
                    {
                        var text = string.Format(Trans.ProgressControl_Speed_Template, Converter.ConvertBytes((ProgressStatus as StatusClone)?.ThroughputWritingInBytesPerSecond ?? 0));
                        ThroughputWritingInBytesPerSecondText.Text = text;
                        HeroMetricValue2.Text = text;
                        if (_progressWriteSpeedRow is not null)
                        {
                            _progressWriteSpeedRow.Value = text;
                            _progressWriteSpeedRow.IsVisible = true;
                        }
                    }
                }
            }

            ShowControl(ThroughputWritingInBytesPerSecondLabel, ThroughputWritingInBytesPerSecondText, show);
        }

        /// <summary>
        /// Only image restores report a read speed; it also fills the hero's second metric, which
        /// SetupHeroCard labels as read speed for restores.
        /// </summary>
        private void UpdateThroughputReadingInBytesPerSecondText()
        {
            var show = false;

            if (ProgressStatus?.BaseOperation.IsImageRestore ?? false)
            {
                show = ((ProgressStatus as StatusImageRestore)?.ThroughputReadingInBytesPerSecond ?? 0) != 0;
                var text = string.Format(Trans.ProgressControl_Speed_Template, Converter.ConvertBytes((ProgressStatus as StatusImageRestore)?.ThroughputReadingInBytesPerSecond ?? 0));
                ThroughputReadingInBytesPerSecondText.Text = text;
                if (show)
                {
                    HeroMetricValue2.Text = text;
                    if (_progressReadSpeedRow is not null)
                    {
                        _progressReadSpeedRow.Value = text;
                        _progressReadSpeedRow.IsVisible = true;
                    }
                }
            }

            ShowControl(ThroughputReadingInBytesPerSecondLabel, ThroughputReadingInBytesPerSecondText, show);
        }

        /// <summary>
        /// Shows the remaining time and the expected clock time of completion. After the run, or
        /// while the second copy waits for its destination, the rows are hidden and the hero shows
        /// "-".
        /// </summary>
        private void UpdateEstimatedTimeLeftText()
        {
            if (_isFinished)
            {
                ShowControl(EstimatedTimeLeftLabel, EstimatedTimeLeftText, false);
                if (_progressEstimatedTimeRow is not null)
                    _progressEstimatedTimeRow.IsVisible = false;
                if (_progressEstimatedFinishRow is not null)
                    _progressEstimatedFinishRow.IsVisible = false;
                HeroMetricValue1.Text = "-";
                return;
            }

            var show = false;
            var estimatedRemainingTime = IsSecondCopyWaiting ? null : ProgressStatus?.EstimatedRemainingTime;

            if (estimatedRemainingTime == null)
            {
                _estimationBelowThresholdSince = null;
                if (_progressEstimatedTimeRow is not null)
                    _progressEstimatedTimeRow.IsVisible = false;
                if (_progressEstimatedFinishRow is not null)
                    _progressEstimatedFinishRow.IsVisible = false;
            }

            if (estimatedRemainingTime != null)
            {
                var totalSeconds = (long)estimatedRemainingTime.Value.TotalSeconds;

                // HasEstimation decides whether the seconds form a usable estimate at all;
                // otherwise nothing is shown.
                if (TimeLogConverter.HasEstimation(totalSeconds))
                {
                    // Example: the estimate drops to 4 s at 10:00:00 and stays at 5 s or less;
                    // until 10:00:10 the seconds still show, after that the finalizing text
                    // replaces them until the estimate rises above 5 s.
                    if (totalSeconds <= LowEstimationThresholdSeconds)
                    {
                        _estimationBelowThresholdSince ??= DateTime.UtcNow;

                        if ((DateTime.UtcNow - _estimationBelowThresholdSince.Value).TotalSeconds > FinalizingTransitionSeconds)
                        {
                            EstimatedTimeLeftText.Text = Trans.ProgressControl_EstimatedTimeLeft_Finalizing;
                            HeroMetricValue1.Text = Trans.ProgressControl_EstimatedTimeLeft_Finalizing_Short;
                            if (_progressEstimatedTimeRow is not null)
                            {
                                _progressEstimatedTimeRow.Value = Trans.ProgressControl_EstimatedTimeLeft_Finalizing;
                                _progressEstimatedTimeRow.IsVisible = true;
                            }
                            show = true;
                        }
                        else
                        {
                            var text = TimeLogConverter.GetTimeString(totalSeconds);
                            show = !string.IsNullOrEmpty(text);

                            if (show)
                            {
                                EstimatedTimeLeftText.Text = text;
                                HeroMetricValue1.Text = text;
                                if (_progressEstimatedTimeRow is not null)
                                {
                                    _progressEstimatedTimeRow.Value = text;
                                    _progressEstimatedTimeRow.IsVisible = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A higher estimate restarts the wait, so the finalizing text returns only
                        // after another full low period.
                        _estimationBelowThresholdSince = null;

                        var text = TimeLogConverter.GetTimeString(totalSeconds);
                        show = !string.IsNullOrEmpty(text);

                        if (show)
                        {
                            EstimatedTimeLeftText.Text = text;
                            HeroMetricValue1.Text = text;
                            if (_progressEstimatedTimeRow is not null)
                            {
                                _progressEstimatedTimeRow.Value = text;
                                _progressEstimatedTimeRow.IsVisible = true;
                            }

                            // Local clock time of completion, e.g. at 14:20 with 25 minutes left
                            // the finish row reads 14:45; estimates of 5 s or less skip this, so
                            // the row keeps its last value.
                            var eta = DateTime.Now.Add(estimatedRemainingTime.Value);
                            if (_progressEstimatedFinishRow is not null)
                            {
                                _progressEstimatedFinishRow.Value = eta.ToString("HH:mm");
                                _progressEstimatedFinishRow.IsVisible = true;
                            }
                        }
                    }
                }
            }

            if (!show)
                HeroMetricValue1.Text = "-";

            ShowControl(EstimatedTimeLeftLabel, EstimatedTimeLeftText, show);
        }

        /// <summary>
        /// Shown once the time log reports a positive duration, formatted as hours, minutes and
        /// seconds.
        /// </summary>
        private void UpdateDurationText()
        {
            var show = ProgressStatus?.TimeLog?.DurationInSeconds > 0;

            if (show)
            {
                var text = ProgressStatus?.TimeLog?.Elapsed.ToString("hh\\:mm\\:ss") ?? string.Empty;
                DurationText.Text = text;
                if (_progressElapsedTimeRow is not null)
                {
                    _progressElapsedTimeRow.Value = text;
                    _progressElapsedTimeRow.IsVisible = true;
                }
            }

            ShowControl(DurationLabel, DurationText, show);
        }

        /// <summary>
        /// Splits the current path into file and folder, e.g. C:\Data\a.txt gives a.txt and
        /// C:\Data; during the second copy both rows are hidden.
        /// </summary>
        private void UpdateCurrentFile()
        {
            var isSecondCopy = ProgressStatus?.Phase == PhaseEnum.SecondCopy;

            if (isSecondCopy)
            {
                if (_progressCurrentFileRow is not null)
                    _progressCurrentFileRow.IsVisible = false;
                if (_progressCurrentFolderRow is not null)
                    _progressCurrentFolderRow.IsVisible = false;
            }

            // File backups need a current file, file restores always qualify; for file restores
            // the pair is forced visible even with empty text.
            var show = !isSecondCopy
                && ((ProgressStatus?.BaseOperation.IsFileBackup ?? false) && !string.IsNullOrEmpty(ProgressStatus?.CurrentFile)
                || (ProgressStatus?.BaseOperation.IsFileRestore ?? false));

            if (show)
            {
                var currentFile = ProgressStatus?.CurrentFile;
                if (currentFile != null)
                {
                    var filename = Path.GetFileName(currentFile);
                    var directory = Path.GetDirectoryName(currentFile);

                    CurrentFileText.Text = filename;
                    CurrentFolderText.Text = directory ?? string.Empty;

                    if (_progressCurrentFileRow is not null)
                    {
                        _progressCurrentFileRow.Value = filename;
                        _progressCurrentFileRow.IsVisible = true;
                    }
                    if (_progressCurrentFolderRow is not null)
                    {
                        _progressCurrentFolderRow.Value = directory ?? string.Empty;
                        _progressCurrentFolderRow.IsVisible = !string.IsNullOrEmpty(directory);
                    }
                }
                else
                {
                    show = false;
                }
            }

            ShowControl(CurrentFileLabel, CurrentFileText, show, forceVisibility: ProgressStatus?.BaseOperation.IsFileRestore ?? false);
            ShowControl(CurrentFolderLabel, CurrentFolderText, show, forceVisibility: ProgressStatus?.BaseOperation.IsFileRestore ?? false);
        }

        /// <summary>
        /// Feeds the latest probed size with its sample time into the write-rate meter and copies
        /// the meter's current and average rates into the image-backup status; only image backups
        /// use it, and the current rate is 0 during verification.
        /// </summary>
        private void UpdateDerivedWriteSpeed()
        {
            if (_isFinished || ProgressStatus is not StatusImageBackup imageBackup)
                return;

            var ticks = Interlocked.Read(ref _writtenBytesSampleTicks);
            var written = Interlocked.Read(ref _writtenBytesSample);

            // No sample yet (ticks 0) adds nothing; Interlocked.Read keeps the 64-bit values whole
            // across threads.
            if (ticks > 0)
                _writeRateMeter.Add(new System.DateTime(ticks, DateTimeKind.Utc), written);

            imageBackup.ThroughputWritingInBytesPerSecond =
                ProgressStatus.Phase is PhaseEnum.VerifyingBackupFile or PhaseEnum.RestoreImageVerifyingBackupFile
                    ? 0
                    : _writeRateMeter.Current;

            imageBackup.AverageWriteSpeedInBytesPerSecond = _writeRateMeter.Average;
        }

        /// <summary>
        /// During the second copy the volume row shows the copy label and the percentage is hidden;
        /// for image backups it numbers each change of drive.
        /// </summary>
        private void UpdateVolumeProgress()
        {
            if (IsFinished)
                return;

            if (ProgressStatus?.Phase == PhaseEnum.SecondCopy)
            {
                HeroVolumeLabel.Text = SecondCopyBarLabel;
                HeroVolumeRow.Visibility = Visibility.Visible;
                HeroPercentPanel.Visibility = Visibility.Collapsed;
                return;
            }

            if (ProgressStatus?.BaseOperation.IsImageBackup != true)
                return;

            var drive = ProgressStatus?.CurrentDrive;
            if (string.IsNullOrEmpty(drive))
                return;

            // Only a change from the last drive counts: C:, D:, C: gives 1, 2, 3, while repeated
            // updates for the same drive keep the number.
            if (!string.Equals(drive, _volumeKey, StringComparison.OrdinalIgnoreCase))
            {
                _volumeKey = drive;
                _volumeOrdinal++;
            }

            HeroVolumeLabel.Text = string.Format(Trans.ProgressControl_Volume_Template, _volumeOrdinal, drive);
            HeroVolumeRow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Drive-level operations show the current drive when one is known; the device row is then
        /// refreshed against it.
        /// </summary>
        private void UpdateCurrentDrive()
        {
            var show = ((ProgressStatus?.BaseOperation.IsImageBackup ?? false) || (ProgressStatus?.BaseOperation.IsImageRestore ?? false) || (ProgressStatus?.BaseOperation.IsCloneDisk ?? false))
                && !string.IsNullOrEmpty(ProgressStatus?.CurrentDrive);

            if (show)
            {
                CurrentDriveText.Text = ProgressStatus?.CurrentDrive;
                if (_progressCurrentDriveRow is not null)
                {
                    _progressCurrentDriveRow.Value = ProgressStatus?.CurrentDrive ?? string.Empty;
                    _progressCurrentDriveRow.IsVisible = true;
                }
            }

            ShowControl(CurrentDriveLabel, CurrentDriveText, show);

            UpdateDeviceRow(show);
        }

        /// <summary>
        /// The row keeps the raw service value even while hidden, so UpdateProgressRowVisibility
        /// can compare it with the drive later.
        /// </summary>
        private void UpdateDeviceRow(bool driveVisible)
        {
            if (_progressDeviceRow is null)
                return;

            var device = _rawDeviceItem ?? string.Empty;
            var deviceDiffersFromDrive = !string.IsNullOrEmpty(device)
                && !string.Equals(device, ProgressStatus?.CurrentDrive, StringComparison.OrdinalIgnoreCase);

            _progressDeviceRow.Value = device;
            _progressDeviceRow.IsVisible = driveVisible && deviceDiffersFromDrive;
        }

        /// <summary>
        /// Only file restores count restored files; the value is text from the status object and
        /// hides when empty.
        /// </summary>
        private void UpdateFilesRestored()
        {
            var show = false;

            if (ProgressStatus?.BaseOperation.IsFileRestore ?? false)
            {
                FilesRestoredText.Text = (ProgressStatus as StatusFileRestore)?.FilesRestored;
                show = !string.IsNullOrEmpty(FilesRestoredText.Text);
                if (show && _progressFilesRestoredRow is not null)
                {
                    _progressFilesRestoredRow.Value = FilesRestoredText.Text ?? string.Empty;
                    _progressFilesRestoredRow.IsVisible = true;
                }
            }

            ShowControl(FilesRestoredLabel, FilesRestoredText, show);
        }

        /// <summary>
        /// Refreshes everything from the status object on the UI thread and may be called from any
        /// thread. Status text comes before the current action, which compares against it, and the
        /// derived write speed before the text that displays it; exceptions are swallowed so one
        /// failed refresh does not stop the next.
        /// </summary>
        public void UpdateStatus()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked when the posted callback runs, not when it was queued, so refreshes
                // queued before FinishRun are dropped.
                if (_isFinished)
                    return;

                try
                {
                    UpdateProgressBarValues(ProgressStatus?.AllPhasesProgress, ProgressStatus?.CurrentPhaseProgress);
                    // During the second copy the headline names the copy's destination instead of
                    // the mapped phase.
                    UpdateStatusText(ProgressStatus?.Phase == PhaseEnum.SecondCopy ? SecondCopyHeadline : Phase.MapStatus(ProgressStatus?.Phase, ProgressStatus?.CurrentOperation));
                    UpdateCurrentAction();
                    UpdateDurationText();
                    UpdateBytesProcessedText();
                    UpdateWrittenBytesText();
                    UpdateEstimatedTimeLeftText();
                    UpdateThroughputReadingInBytesPerSecondText();
                    UpdateDerivedWriteSpeed();
                    UpdateThroughputWritingInBytesPerSecondText();
                    UpdateCurrentFile();
                    UpdateCurrentDrive();
                    UpdateVolumeProgress();
                    UpdateFilesRestored();
                    UpdateShowMoreInformation();

                    // Raised last so the snapshot's Action carries the headline just set.
                    RaiseStatusSnapshot();
                }
                catch { }
            }));
        }

        private void UpdateShowMoreInformation()
        {
        }

        private void ShowExtendedInformation(bool show)
        {
        }

        private bool AreExtendedInformationAvailable => false;

        private int GetRowDefinitionIndex(Grid grid, RowDefinition targetRowDefinition)
        {
            // zero based
            return grid.RowDefinitions.IndexOf(targetRowDefinition);
        }

        private bool IsAnyElementInRowVisible(int targetRowIndex)
        {
            return false;
        }

        /// <summary>
        /// Forwards per-file restore progress; ignored when the status is not a file restore.
        /// </summary>
        public void UpdateRestoreStatus(string filename, UInt64 fileSize, UInt64 filesRestored, bool start)
        {
            (ProgressStatus as StatusFileRestore)?.UpdateStatus(filename, fileSize, filesRestored, start);
        }

        /// <summary>
        /// Reads the final size from disk only when the backup file exists; the size is kept for
        /// the incremental note and shown in the size row.
        /// </summary>
        private void UpdateSizeOfBackup()
        {
            if (BackupFile != null && !String.IsNullOrEmpty(BackupFile.Filename))
            {
                if (BackupFile?.FileExists == true)
                {
                    var fileInfo = new FileInfo(BackupFile.Filename);
                    _writtenBackupFileSize = fileInfo.Length;
                    SizeOfBackupText.Text = Converter.ConvertBytes(fileInfo.Length);
                    ShowControl(SizeOfBackupLabel, SizeOfBackupText, true);
                    if (_detailSizeOfBackupRow is not null)
                    {
                        _detailSizeOfBackupRow.Value = Converter.ConvertBytes(fileInfo.Length) ?? string.Empty;
                        _detailSizeOfBackupRow.IsVisible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Shows or hides a label/value pair together; a TextBlock value with empty text is hidden
        /// unless forced. Any TextBlock label longer than PlaceholderLabel's text replaces it, so
        /// the placeholder ends up holding the longest label seen.
        /// </summary>
        private void ShowControl(FrameworkElement controlLabel, FrameworkElement controlContent, bool visible, bool forceVisibility = false)
        {
            if (controlContent is System.Windows.Controls.TextBlock contentTextBlock && !forceVisibility)
            {
                var text = contentTextBlock.Text;
                if (text == null || string.IsNullOrEmpty(text))
                    visible = false;
            }

            controlLabel.Visibility = controlContent.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

            if (controlLabel is System.Windows.Controls.TextBlock labelTextBlock)
            {
                var label = labelTextBlock.Text;
                if (label.Length > PlaceholderLabel.Text.Length)
                    PlaceholderLabel.Text = label;
            }
        }

        /// <summary>
        /// Joins with ", " when the first text is non-empty, e.g. "a" and "b" give "a, b";
        /// otherwise the second text is returned as is, even if null.
        /// </summary>
        private string? AddComma(string? text1, string? text2)
        {
            if (!string.IsNullOrEmpty(text1))
                return text1 + ", " + text2;
            else
                return text2;
        }

        /// <summary>
        /// Backups pass the backup file path, restores the target folder text; clones and other
        /// cases do nothing.
        /// </summary>
        private void Button_OpenTargetFolder_Click(object sender, RoutedEventArgs e)
        {
            if ((ProgressStatus?.BaseOperation.IsBackup ?? false) && BackupFile != null)
                BrowseFolder.Open(BackupFile.Filename);
            else if ((ProgressStatus?.BaseOperation.IsRestore ?? false) && !String.IsNullOrEmpty(TargetText.Text))
                BrowseFolder.Open(TargetText.Text);
        }

        /// <summary>
        /// Opens the report dialog modally, owned by and centred on the hosting window when that
        /// window is visible; otherwise without an owner.
        /// </summary>
        private void Button_ShowImageInfo_Click(object sender, RoutedEventArgs e)
        {
            if (ReportToShow is { } report)
            {
                var dialog = new RestoreInfoDialog(report, true);
                var owner = Window.GetWindow(this);
                if (owner != null && owner.IsVisible)
                {
                    dialog.Owner = owner;
                    dialog.ShowInTaskbar = false;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// A restore needs a target path and a backup a backup file name; clones never qualify.
        /// </summary>
        private bool IsTargetFolderValid => (ProgressStatus?.BaseOperation.IsRestore ?? false) && !string.IsNullOrEmpty(TargetText.Text)
               || (ProgressStatus?.BaseOperation.IsBackup == true) && !string.IsNullOrEmpty(BackupFile?.Filename);

        private void ShowMore_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

        }

        private void ShowLess_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {

        }

        /// <summary>
        /// Wizard queries: Cancel while running, Close afterwards; Previous and Next are never
        /// offered.
        /// </summary>
        public override bool IsCancelVisible()
        {
            return _IsCancelVisible;
        }

        public override bool IsCloseVisible()
        {
            return _IsCloseVisible;
        }

        public override bool IsPreviousVisible()
        {
            return false;
        }

        public override bool IsNextVisible()
        {
            return false;
        }

        /// <summary>
        /// Called by the image-restore engine, usually off the UI thread; Dispatcher.Invoke blocks
        /// that thread until the user closes the dialog. Returns the chosen size, or null when the
        /// dialog is cancelled or fails, the latter after an error message.
        /// </summary>
        private ulong? HandleDefineTargetVolumeSize(ulong minimumSizeInBytes, ulong maximumSizeInBytes)
        {
            ulong? result = null;

            // Invoke rather than BeginInvoke, because the result must be known before returning to
            // the engine.
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    var dialog = new DefineTargetVolumeSizeDialog(minimumSizeInBytes, maximumSizeInBytes)
                    {
                        Owner = Application.Current.MainWindow
                    };

                    if (dialog.ShowDialog().GetValueOrDefault(false))
                        result = dialog.TargetSizeInBytes;
                }
                catch (Exception exc)
                {
                    Logging.Internals.Log?.Error($"HandleDefineTargetVolumeSize: Exception showing dialog: {exc.Message}");
                    MessageBoxEx.Show(string.Format(Trans.BackupAndRestoreProgressControl_ErrorDefiningTargetPartition_Msg, exc.Message),
                        "Example Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));

            return result;
        }

        // asks the user on the UI thread whether the engine may continue despite the reported condition
        private bool HandleEngineConfirmation(EngineConfirmationKind kind, string name)
        {
            // Defaults to no: an error while asking counts as a refusal, so the engine does not
            // continue.
            var result = false;

            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // Each known kind gets its own title and message with the affected name; any
                    // other kind uses the unreadable-part texts.
                    var (title, message) = kind switch
                    {
                        EngineConfirmationKind.DataInImageChanged => (Trans.EngineConfirm_DataInImageChanged_Title,
                            string.Format(Trans.EngineConfirm_DataInImageChanged_Message, name)),
                        EngineConfirmationKind.SnapshotCacheOverflow => (Trans.EngineConfirm_SnapshotCacheOverflow_Title,
                            string.Format(Trans.EngineConfirm_SnapshotCacheOverflow_Message, name)),
                        EngineConfirmationKind.DataProtectionChanged => (Trans.EngineConfirm_DataProtectionChanged_Title,
                            string.Format(Trans.EngineConfirm_DataProtectionChanged_Message, name)),
                        EngineConfirmationKind.UnreadableSourceDevice => (Trans.EngineConfirm_UnreadableSourceDevice_Title,
                            string.Format(Trans.EngineConfirm_UnreadableSourceDevice_Message, name)),
                        _ => (Trans.EngineConfirm_UnreadablePart_Title,
                            string.Format(Trans.EngineConfirm_UnreadablePart_Message, name))
                    };

                    result = MessageBoxEx.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
                }
                catch (Exception exc)
                {
                    Logging.Internals.Log?.Error($"HandleEngineConfirmation({kind}): {exc.Message}");
                }
            }));

            return result;
        }

        // lets the user locate a missing part of the image; the pick happens on the UI thread

        private string? HandleLocateMissingImagePart(string missingPart)
        {
            // Null when the user cancels or the dialog fails; otherwise the chosen file, which
            // must exist because CheckFileExists is set.
            string? resolvedPart = null;

            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // FileName pre-fills only the name of the missing part, without its folder.
                    var picker = new OpenFileDialog
                    {
                        Title = string.Format(Trans.EngineConfirm_MissingPart_DialogTitle, missingPart),
                        FileName = Path.GetFileName(missingPart),
                        CheckFileExists = true
                    };

                    if (picker.ShowDialog(Window.GetWindow(this)) == true)
                        resolvedPart = picker.FileName;
                }
                catch (Exception exc)
                {
                    Logging.Internals.Log?.Error($"HandleLocateMissingImagePart: {exc.Message}");
                }
            }));

            return resolvedPart;
        }

        #region Next steps after a backup

        /// <summary>
        /// After a successful, uncancelled backup in the interactive app, offers follow-up steps:
        /// the full panel after the first successful backup ever, otherwise compact hints capped
        /// per step. Fortress mode, background runs and a missing set or file show nothing.
        /// </summary>
        private void UpdateNextStepsPanel(MelsaRa.DiskImage.Shared.Logic.Status.TaskResult taskResult)
        {
            if (!taskResult.Success || taskResult.Cancelled)
                return;

            if (ProgressStatus?.BaseOperation.IsBackup != true)
                return;

            if (BackupSet == null || BackupFile == null)
                return;

            if (SharedConfig.IsFortressMode)
                return;

            if (App.RunInBackground)
                return;

            var userSettings = SharedConfig.UserSettings;
            // A step the user skipped during setup counts as done; mounting has no skip option.
            var startupMediaMissing = ComputeStartupMediaMissing() && userSettings?.IsSetupStepSkipped("StartupMedia") != true;
            var scheduleMissing = ComputeScheduleMissing() && userSettings?.IsSetupStepSkipped("Schedule") != true;
            var mountOfferable = ComputeMountOfferable();

            // The full panel appears only if at least one step applies; otherwise the compact
            // hints are tried.
            if (IsFirstSuccessfulBackupEver() && (startupMediaMissing || scheduleMissing || mountOfferable))
            {
                ShowFullNextSteps(startupMediaMissing, scheduleMissing, mountOfferable);
                return;
            }

            // Each hint shows at most CompactHintMaxShowings times: a counter of 2 still shows and
            // is raised to 3, after which the hint stops.
            var hintStartupMedia = startupMediaMissing && (userSettings?.NextStepsHintShownStartupMedia ?? 0) < CompactHintMaxShowings;
            var hintSchedule = scheduleMissing && (userSettings?.NextStepsHintShownSchedule ?? 0) < CompactHintMaxShowings;

            if (hintStartupMedia || hintSchedule)
                ShowCompactNextSteps(hintStartupMedia, hintSchedule);
        }

        /// <summary>
        /// Re-checks after the user acted on a step: cards are hidden for steps now done, a compact
        /// hint stays only if it was shown and is still missing, and each panel closes when nothing
        /// in it remains; the mount card is not re-evaluated.
        /// </summary>
        private void RefreshNextStepsVisibility()
        {
            var compactShown = HeroNextStepsPanel.Visibility == Visibility.Visible;
            var fullShown = NextStepsPanel.Visibility == Visibility.Visible;

            if (!compactShown && !fullShown)
                return;

            var startupMediaMissing = ComputeStartupMediaMissing();
            var scheduleMissing = ComputeScheduleMissing();

            NextStepsCardStartupMedia.Visibility = startupMediaMissing ? Visibility.Visible : Visibility.Collapsed;
            NextStepsCardSchedule.Visibility = scheduleMissing ? Visibility.Visible : Visibility.Collapsed;

            NextStepsCompactStartupMedia.Visibility = startupMediaMissing && NextStepsCompactStartupMedia.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
            NextStepsCompactSchedule.Visibility = scheduleMissing && NextStepsCompactSchedule.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;

            var keepFull = fullShown && (startupMediaMissing || scheduleMissing || NextStepsCardMount.Visibility == Visibility.Visible);
            var keepCompact = compactShown && (NextStepsCompactStartupMedia.Visibility == Visibility.Visible
                                               || NextStepsCompactSchedule.Visibility == Visibility.Visible);

            if (!keepFull)
                NextStepsPanel.Visibility = Visibility.Collapsed;

            if (!keepCompact)
            {
                HeroNextStepsPanel.Visibility = Visibility.Collapsed;
                HeroNextStepsSeparator.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the full next-steps cards in place of the compact hero hints; the first-time flag
        /// is saved only while the control is loaded and visible, so the panel counts as seen only
        /// if the user could see it.
        /// </summary>
        private void ShowFullNextSteps(bool showStartupMedia, bool showSchedule, bool showMount)
        {
            NextStepsCardStartupMedia.Visibility = showStartupMedia ? Visibility.Visible : Visibility.Collapsed;
            NextStepsCardSchedule.Visibility = showSchedule ? Visibility.Visible : Visibility.Collapsed;
            NextStepsCardMount.Visibility = showMount ? Visibility.Visible : Visibility.Collapsed;
            NextStepsFullGrid.Visibility = Visibility.Visible;
            NextStepsPanel.Visibility = Visibility.Visible;
            HeroNextStepsPanel.Visibility = Visibility.Collapsed;
            HeroNextStepsSeparator.Visibility = Visibility.Collapsed;

            if (IsLoaded && IsVisible)
            {
                var userSettings = SharedConfig.UserSettings;
                if (userSettings != null && !userSettings.PostBackupNextStepsShown)
                {
                    userSettings.PostBackupNextStepsShown = true;
                    userSettings.Save(false);
                }
            }
        }

        /// <summary>
        /// The hint counters rise only when the control is loaded and visible, so a hint shown
        /// off-screen does not use up a showing.
        /// </summary>
        private void ShowCompactNextSteps(bool hintStartupMedia, bool hintSchedule)
        {
            NextStepsCompactStartupMedia.Visibility = hintStartupMedia ? Visibility.Visible : Visibility.Collapsed;
            NextStepsCompactSchedule.Visibility = hintSchedule ? Visibility.Visible : Visibility.Collapsed;
            NextStepsFullGrid.Visibility = Visibility.Collapsed;
            NextStepsPanel.Visibility = Visibility.Collapsed;
            HeroNextStepsSeparator.Visibility = Visibility.Visible;
            HeroNextStepsPanel.Visibility = Visibility.Visible;

            if (IsLoaded && IsVisible)
            {
                var userSettings = SharedConfig.UserSettings;
                if (userSettings != null)
                {
                    if (hintStartupMedia)
                        userSettings.NextStepsHintShownStartupMedia++;

                    if (hintSchedule)
                        userSettings.NextStepsHintShownSchedule++;

                    userSettings.Save(false);
                }
            }
        }

        private static bool ComputeStartupMediaMissing()
        {
            return !new RecoveryStateService().GetStartupMediaState().IsConfigured;
        }

        /// <summary>
        /// A schedule counts as missing only when scheduling is possible at all (installed, outside
        /// WinRE, not portable, service scheduling available) and the set neither has a planned
        /// schedule nor runs on hotplug.
        /// </summary>
        private bool ComputeScheduleMissing()
        {
            var schedulingAvailable = SharedConfig.IsInstalledAndNotInWinRE && !SharedConfig.IsPortable && Schedule.IsServiceSchedulingAvailable;

            return schedulingAvailable
                   && BackupSet?.Schedule?.IsPlanned != true
                   && BackupSet?.IsHotplug != true;
        }

        private bool ComputeMountOfferable()
        {
            return !SharedConfig.IsFortressMode && (BackupSet?.IsBackupScopeDrivesOrComputer ?? false);
        }

        /// <summary>
        /// False once the full panel has been marked as shown; otherwise true when all sets
        /// together hold at most one backup file, i.e. the one just written.
        /// </summary>
        private static bool IsFirstSuccessfulBackupEver()
        {
            if (SharedConfig.UserSettings?.PostBackupNextStepsShown ?? false)
                return false;

            var backupFileCount = SharedConfig.GlobalSettings?.BackupSets?.Sum(bs => bs.BackupFiles?.Count ?? 0) ?? 0;

            return backupFileCount <= 1;
        }

        /// <summary>
        /// Refreshes only when the creation was launched; the startup-media state is then read
        /// again.
        /// </summary>
        private void NextStepsStartupMedia_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.Instance?.LaunchStartupMediaCreation() ?? false)
                RefreshNextStepsVisibility();
        }

        /// <summary>
        /// A saved schedule tells the main window the backups changed, after which the schedule
        /// card or hint can disappear.
        /// </summary>
        private void NextStepsSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (SchedulingHelper.EditScheduleForTask(BackupSet, "PostBackupNextSteps"))
            {
                MainWindow.Instance?.BackupsChanged();
                RefreshNextStepsVisibility();
            }
        }

        private void NextStepsMount_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance?.MountOneBackupFile(true, BackupFile);
        }

        #endregion

        #region Shutdown after

        /// <summary>
        /// Read by FinishRun to tell the caller whether to shut down after the run.
        /// </summary>
        private bool IsShutdownAfterFinishedEnabled => ShutdownCheckBox.IsChecked == true;

        public void SuppressShutdownOption()
        {
            _shutdownOptionSuppressed = true;
            ShowShutdownButton(false);
        }

        /// <summary>
        /// Decides on the UI thread: suppressed or no operation means hidden; otherwise only
        /// backup, validation, restore and clone operations keep the requested visibility.
        /// </summary>
        private void ShowShutdownButton(bool show, Operation? operation = null)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_shutdownOptionSuppressed)
                {
                    show = false;
                }
                else if (operation != null)
                {
                    if (!operation.IsBackup && !operation.IsValidate && !operation.IsRestore && !operation.IsCloneDisk)
                        show = false;
                }
                else
                {
                    show = false;
                }

                ShutdownCheckBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        #endregion

        internal bool IsFinished => _isFinished;

        #region Hero card

        /// <summary>
        /// Restore and clone take precedence; backups pick the PC, files or drives icon by scope,
        /// and everything else, including no status at all, gets the drives icon.
        /// </summary>
        private static string ResolveOperationIconPath(StatusBase? progressStatus, BackupSet? backupSet)
        {
            var op = progressStatus?.BaseOperation;

            if (op?.IsRestore == true)
                return IconRestore;
            if (op?.IsCloneDisk == true)
                return IconClone;
            if (op?.IsBackup == true)
            {
                if (backupSet?.IsBackupScopeComputer ?? false)
                    return IconBackupPC;
                if (backupSet?.IsBackupScopeFiles ?? false)
                    return IconBackupFiles;

                return IconBackupDrives;
            }

            return IconBackupDrives;
        }

        /// <summary>
        /// Loading errors are logged and leave the previous image in place.
        /// </summary>
        private void ApplyOperationIcon()
        {
            try
            {
                OperationIcon = new BitmapImage(new Uri(ResolveOperationIconPath(ProgressStatus, BackupSet), UriKind.Absolute));
                HeroActionImage.Source = OperationIcon;
            }
            catch (Exception exc)
            {
                Logging.Internals.Log?.Warning("ApplyOperationIcon: could not load operation icon: " + exc.Message);
            }
        }

        /// <summary>
        /// Sets the starting hero card for the base operation: icon, neutral tone, title, first
        /// status text and the caption of the second metric, which shows write speed for backups
        /// and clones, read speed for restores and current speed for validation.
        /// </summary>
        private void SetupHeroCard()
        {
            if (ProgressStatus == null)
                return;

            var status = ProgressStatus.BaseOperation;

            ApplyOperationIcon();
            ApplyHeroStatusTone(PillTone.Neutral);

            if (status.IsBackup)
            {
                SetTitleCallback?.Invoke(Trans.ActiveOperation_Title_Backup, string.Empty, false);
                HeroStatusText.Text = Trans.ActiveOperation_StatusCreatingBackup;
                HeroMetricLabel2.Text = Trans.ProgressControl_ThroughputWritingInBytesPerSecond;
            }
            else if (status.IsRestore)
            {
                SetTitleCallback?.Invoke(Trans.ActiveOperation_Title_Restore, string.Empty, false);
                HeroStatusText.Text = Trans.ActiveOperation_StatusRestoringBackup;
                HeroMetricLabel2.Text = Trans.ProgressControl_ThroughputReadingInBytesPerSecond;
            }
            else if (status.IsCloneDisk)
            {
                SetTitleCallback?.Invoke(Trans.ActiveOperation_Title_Clone, string.Empty, false);
                HeroStatusText.Text = Trans.ActiveOperation_StatusCloningDrive;
                HeroMetricLabel2.Text = Trans.ProgressControl_ThroughputWritingInBytesPerSecond;
            }
            else if (status.IsValidate)
            {
                SetTitleCallback?.Invoke(Trans.ActiveOperation_Title, string.Empty, false);
                HeroStatusText.Text = Trans.ActiveOperation_StatusValidating;
                HeroMetricLabel2.Text = Trans.ActiveOperation_CurrentSpeed;
            }
        }

        #endregion
    }
}
