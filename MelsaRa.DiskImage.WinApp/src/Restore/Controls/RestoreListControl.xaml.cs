using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Partitions;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.Main;
using MelsaRa.DiskImage.WinApp.UI.Dialogs;
using MelsaRa.DiskImage.WinApp.UI.Main.Support;
using MelsaRa.DiskImage.WinApp.UI.Restore.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using DiskImageResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Controls
{
    /// <summary>
    /// The source list of a restore (the image's drives and partitions) or a clone (this computer's
    /// drives and partitions), each source with the target chosen for it in the target dialog. The
    /// assigned pairs are handed on as engine linkage, service mappings and the disks to confirm.
    /// </summary>
    public partial class RestoreListControl : UserControl
    {
        private static readonly ITargetPartitionSelectionValidator Validator = new DefaultTargetPartitionSelectionValidator();

        private DiskImagePartitionCollectionViewModel _sources;
        private DiskImagePartitionCollectionViewModel _targets;
        private bool _isRestore;
        private string _imageFilename;
        private HostingDisks _imageDisks;
        private HostingDisks _runningOsDisks;

        /// <summary>Called whenever an assignment changed, so the wizard buttons follow.</summary>
        public Action UpdateCallback { get; set; }

        /// <summary>Rescans the drives and calls Init again; offered as the refresh button.</summary>
        public Action RefreshDrivesCallback { get; set; }

        public RestoreListControl()
        {
            InitializeComponent();
        }

        /// <summary>The sources, each carrying its assigned target.</summary>
        public DiskImagePartitionCollectionViewModel SourceToTargetDIPCVM => _sources;

        public bool AtLeastOneTargetSelected => AssignedPairs.Count > 0;

        public int AssignedPairCount => AssignedPairs.Count;

        /// <summary>Clone: at least one pair, no target on a source disk and no target inside another.</summary>
        public bool IsDiskSourceToTargetLinkageListValid
        {
            get
            {
                var pairs = AssignedPartitionPairs;
                return pairs.Count > 0
                       && !TargetPartitionRules.HasCloneDiskConflict(pairs)
                       && !TargetPartitionRules.HasDiskTargetOverlap(pairs.Select(p => p.Target));
            }
        }

        public TargetSourceLinkageList DiskSourceToTargetLinkageList => BuildLinkage(false);

        /// <summary>
        /// A source the target list has nothing for: no other drive or partition of its kind is
        /// large enough.
        /// </summary>
        public bool AtLeastOneSourceHasNoFittingTarget =>
            _sources?.OfType<DiskImagePartitionViewModel>()
                .Where(s => (s.IsDrive || s.IsVolume) && !s.IsRegionHidden)
                .Any(s => !_targets.OfType<DiskImagePartitionViewModel>().Any(t =>
                    !t.DiskImagePartition.IsSame(s.DiskImagePartition)
                    && TargetPartitionRules.IsSameKind(s.DiskImagePartition, t.DiskImagePartition)
                    && s.DiskImagePartition.IsTargetFitting(t.DiskImagePartition))) == true;

        /// <summary>
        /// Restore of an image that holds the running Windows: its disk cannot be written while
        /// Windows runs (outside the recovery environment).
        /// </summary>
        public bool SystemTargetBlockedWhileWindowsRuns =>
            _isRestore && !SharedConfig.IsFortressMode
            && _sources?.OfType<DiskImagePartitionViewModel>().Any(s => s.DiskImagePartition.IsWindowsVolume || s.DiskImagePartition.IsSystemVolume) == true;

        /// <summary>
        /// Fills the list: <paramref name="sources"/> are restored or cloned, the drives of this
        /// computer are the targets. Assignments made before a refresh are kept where the same
        /// source and target are found again.
        /// </summary>
        public void Init(DiskImagePartitionCollectionViewModel sources, bool isRestore, string imageFilename = null)
        {
            TargetAssignmentSnapshot previous = _sources != null ? TargetAssignmentSnapshot.Capture(_sources) : null;

            _isRestore = isRestore;
            _imageFilename = imageFilename;
            _sources = sources;
            _targets = new DiskImagePartitionCollectionViewModel(
                SharedGlobals.DiskImageControl.DiskImagePartitionList
                    .Where(p => p.IsOptical == false && p.IsRAMDISK == false)
                    .ToList());
            _imageDisks = isRestore && !string.IsNullOrEmpty(imageFilename) ? PathHostingDisks.ForPath(imageFilename) : null;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            _runningOsDisks = string.IsNullOrEmpty(windows)
                ? HostingDisks.Unknown("the Windows folder is not known")
                : PathHostingDisks.ForPath(windows);

            foreach (DiskImagePartitionBaseViewModel source in _sources)
                source.InitTargetList(_targets);
            previous?.Apply(_sources);

            // Read by the partition control's Init, so they are set first.
            PartitionControl.RefreshDrivesCallback = RefreshDrivesCallback;
            PartitionControl.OpenTargetDialogCallback = OpenTargetDialog;
            PartitionControl.TargetSelectionChangedCallback = () => UpdateCallback?.Invoke();
            PartitionControl.Init(_sources);

            UpdateCallback?.Invoke();
        }

        #region Assigned pairs

        private List<DiskImagePartitionViewModel> AssignedPairs =>
            _sources?.OfType<DiskImagePartitionViewModel>()
                .Where(s => s.HasValidTarget && s.SelectedTargetItem.TargetPartition is DiskImagePartitionViewModel)
                .ToList() ?? new List<DiskImagePartitionViewModel>();

        private static DiskImagePartition TargetOf(DiskImagePartitionViewModel source) =>
            ((DiskImagePartitionViewModel)source.SelectedTargetItem.TargetPartition).DiskImagePartition;

        private List<(DiskImagePartition Source, DiskImagePartition Target)> AssignedPartitionPairs =>
            AssignedPairs.Select(s => (s.DiskImagePartition, TargetOf(s))).ToList();

        /// <summary>
        /// Target/source linkage for the engine: the image's objects (restore) or this computer's
        /// (clone) onto the live target objects. A pair whose objects are missing is left out, so
        /// the caller sees fewer linkages than assigned pairs. Null when nothing is assigned.
        /// </summary>
        private TargetSourceLinkageList BuildLinkage(bool fromImage)
        {
            var pairs = AssignedPartitionPairs;
            if (pairs.Count == 0)
                return null;

            var linkage = new TargetSourceLinkageList();
            foreach (var (source, target) in pairs)
            {
                bool added = false;
                if (source.IsDrive)
                {
                    Drive from = fromImage ? source.ImageDrive : source.StorageObjectDrive;
                    if (from != null && target.StorageObjectDrive != null)
                        added = linkage.Add(target.StorageObjectDrive, from);
                }
                else if (source.IsVolume && (fromImage ? source.ImageVolume : source.StorageObjectVolume) != null && target.StorageObjectVolume != null)
                {
                    added = linkage.Add(target.StorageObjectVolume, fromImage ? source.ImageVolume : source.StorageObjectVolume);
                }
                else
                {
                    Region from = fromImage ? source.ImageRegion : source.StorageObjectRegion;
                    if (from != null && target.StorageObjectRegion != null)
                        added = linkage.Add(target.StorageObjectRegion, from);
                }

                if (!added)
                    Internals.Log?.Warning($"RestoreListControl: no linkage for '{source.Name}' -> '{target.Name}'");
            }
            return linkage;
        }

        public TargetSourceLinkageList GetImageSourceToTargetLinkageList() => BuildLinkage(true);

        /// <summary>The restore pairs as the service takes them: image disk/offset/size onto a target token.</summary>
        public List<RestoreVolumeMappingDto> GetRestoreMappings() =>
            RestoreTargetMappings.ForRestore(
                _sources?.OfType<DiskImagePartitionViewModel>().Where(s => s.IsDrive).Select(s => s.DiskImagePartition).ToList()
                    ?? new List<DiskImagePartition>(),
                AssignedPartitionPairs);

        /// <summary>The clone pairs as the service takes them: source and target tokens with their disks' identity.</summary>
        public List<EngineCloneMapping> GetCloneMappings() => RestoreTargetMappings.ForClone(AssignedPartitionPairs);

        public ulong GetSizeOfSourceDisks() => (ulong)AssignedPartitionPairs.Sum(p => (decimal)p.Source.Size);

        /// <summary>The areas the assigned targets take: whole disks or single partitions.</summary>
        public List<DiskWriteTarget> GetAssignedWriteTargets() => RestoreTargetMappings.WriteTargets(AssignedPartitionPairs.Select(p => p.Target));

        /// <summary>
        /// Snapshot of the disks behind the assigned targets (and, for a clone, the sources), to be
        /// compared before the run starts. Null, with the message shown, when a disk cannot be read.
        /// </summary>
        public ConfirmedDiskTargets CaptureAssignedDisks(bool includeSources)
        {
            var devicePaths = new List<string>();
            foreach (var (source, target) in AssignedPartitionPairs)
            {
                devicePaths.Add(TargetPartitionRules.DiskOf(target)?.Path);
                if (includeSources)
                    devicePaths.Add(TargetPartitionRules.DiskOf(source)?.Path);
            }

            ConfirmedDiskTargets confirmed = ConfirmedDiskTargets.Capture(devicePaths.Where(p => !string.IsNullOrEmpty(p)));
            if (confirmed == null)
                ShowTargetsChanged();
            return confirmed;
        }

        /// <summary>False, with the message shown, when a confirmed disk is gone or another one.</summary>
        public static bool ConfirmAssignedDisksUnchanged(ConfirmedDiskTargets confirmed)
        {
            if (confirmed != null && confirmed.FindChanged(out _) == null)
                return true;

            ShowTargetsChanged();
            return false;
        }

        public static void ShowTargetsChanged()
        {
            MessageBoxEx.Show(DiskImageResources.RestoreListControl_TargetsChanged_Msg, DiskImageResources.RestoreListControl_TargetsChanged_Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Partitions of the image that will not be restored: neither assigned nor part of a drive
        /// restored as a whole.
        /// </summary>
        public List<string> GetUnassignedSourceDisplayNames() =>
            _sources?.OfType<DiskImagePartitionViewModel>()
                .Where(s => s.IsVolume && !s.IsRegionHidden && !s.HasValidTarget && !s.IsParentAsTargetSelected)
                .Select(s => s.DisplayName)
                .ToList() ?? new List<string>();

        /// <summary>
        /// The physical drive a virtual-disk backup is restored onto: exactly one pair, a whole disk
        /// onto a whole disk. Otherwise null, with the reason in <paramref name="verdict"/>.
        /// </summary>
        public string GetWholeDiskRestoreTargetPath(out string verdict)
        {
            var pairs = AssignedPartitionPairs;
            if (pairs.Count != 1)
            {
                verdict = $"{pairs.Count} targets are assigned, exactly one whole disk is needed";
                return null;
            }

            if (!pairs[0].Target.IsDrive)
            {
                verdict = $"the target '{pairs[0].Target.Name}' is a partition, not a whole disk";
                return null;
            }

            string path = pairs[0].Target.PhysicalDrivePath;
            verdict = string.IsNullOrEmpty(path) ? $"the target disk '{pairs[0].Target.Model}' has no physical drive path" : string.Empty;
            return string.IsNullOrEmpty(path) ? null : path;
        }

        #endregion

        #region Target dialog

        private TargetPartitionSelectionContext CreateContext(DiskImagePartitionViewModel source)
        {
            var others = AssignedPairs.Where(s => s != source).ToList();
            return new TargetPartitionSelectionContext
            {
                SourcePartition = source,
                Mode = _isRestore ? TargetSelectionMode.Restore : TargetSelectionMode.Clone,
                SourceIsDrive = source.IsDrive,
                SourceUsedSpace = source.UsedSpaceSize ?? 0,
                SourceSize = source.Size,
                AlreadyAssignedTargetIDs = others.Select(s => s.SelectedTargetItem.TargetPartition.UniqueID).ToHashSet(),
                SourceImageDisks = _imageDisks,
                RunsInService = false,
                RunningOsDisks = _runningOsDisks,
                OtherClonePairs = _isRestore ? null : others.Select(s => (s.DiskImagePartition, TargetOf(s))).ToList(),
                OtherAssignedTargets = others.Select(TargetOf).ToList()
            };
        }

        private void OpenTargetDialog(DiskImagePartitionViewModel source)
        {
            bool canRestart = _isRestore && MainWindow.Instance?.CanRestartIntoRecovery() == true;
            var dialog = new SelectTargetPartitionDialog(_targets, CreateContext(source), Validator,
                source.SelectedTargetItem?.TargetPartition, canRestart, RefreshDrivesCallback != null)
            {
                Owner = Window.GetWindow(this)
            };
            bool accepted = dialog.ShowDialog() == true;

            if (dialog.RefreshRequested)
            {
                RefreshDrivesCallback?.Invoke();
                return;
            }

            if (dialog.SystemRestoreRequest == SystemRestoreHintAction.RestartAndRestore && _imageFilename != null)
            {
                MainWindow.Instance?.RestartIntoRecoveryAndRestore(_imageFilename);
                return;
            }

            if (dialog.SystemRestoreRequest != SystemRestoreHintAction.None)
            {
                MainWindow.Instance?.ActionEventCallback(ActionEventEnum.Recovery);
                return;
            }

            if (!accepted)
                return;

            if (dialog.TargetRemoved)
            {
                source.ResetTarget();
                TargetsChanged(source, null);
                return;
            }

            if (dialog.SelectedTarget is DiskImagePartitionViewModel target && dialog.ValidationResult?.IsValid == true)
                Assign(source, target);
        }

        private void Assign(DiskImagePartitionViewModel source, DiskImagePartitionViewModel target)
        {
            var pairs = AssignedPairs.Where(s => s != source && !TargetOf(s).IsSame(target.DiskImagePartition))
                .Select(s => (s.DiskImagePartition, TargetOf(s)))
                .Append((source.DiskImagePartition, target.DiskImagePartition))
                .ToList();
            if (!_isRestore && TargetPartitionRules.HasCloneDiskConflict(pairs))
            {
                MessageBoxEx.Show(DiskImageResources.RestoreListControl_CloneDiskConflict_Msg, DiskImageResources.SelectTargetPartitionDialog_Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (TargetPartitionRules.HasDiskTargetOverlap(pairs.Select(p => p.Item2)))
            {
                MessageBoxEx.Show(DiskImageResources.RestoreListControl_DiskTargetOverlap_Msg, DiskImageResources.SelectTargetPartitionDialog_Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            source.SelectedTargetItem = source.TargetList?.FirstOrDefault(t => t.TargetPartition == target)
                                        ?? new TargetItem { TargetPartition = target };
            TargetsChanged(source, source.SelectedTargetItem);
        }

        /// <summary>
        /// A target belongs to one source only, and a source drive restored as a whole takes the
        /// place of its partitions' own targets.
        /// </summary>
        private void TargetsChanged(DiskImagePartitionViewModel changed, TargetItem target)
        {
            foreach (DiskImagePartitionViewModel other in _sources.OfType<DiskImagePartitionViewModel>())
            {
                if (other == changed)
                    continue;

                if (target != null && target.IsAssigned && target.Equals(other.SelectedTargetItem) && other.SelectedTargetItem.IsAssigned)
                    other.ResetTarget();
                else
                    other.UpdateTarget();
            }

            PartitionControl.Update();
            UpdateCallback?.Invoke();
        }

        #endregion
    }
}
