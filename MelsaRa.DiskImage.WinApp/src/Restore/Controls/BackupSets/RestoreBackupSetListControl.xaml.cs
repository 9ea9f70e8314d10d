/*
 * Shows the backup-set cards for both the Restore and the Tasks surfaces through a
 * RestoreBackupSetListViewModel that the control creates itself. Initialize builds a state
 * signature from the collection, context, task type filter, mode and list key. It replaces the
 * view model only when that signature differs from the cached one. Refresh, SetTaskTypeFilter and
 * a Mode change update the existing view model instead and clear the cached signature, so the next
 * Initialize rebuilds. Card actions from the view model carry a BackupSetViewModel, which the
 * control maps to its RestoreBackupSetViewModel row and re-raises as its own event for the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.Shared.ViewModel.BackupHeatmap;
using MelsaRa.DiskImage.Shared.ViewModel.BackupSetCards;
using MelsaRa.DiskImage.Shared.ViewModel.RestoreBackupSets;
using SharedProps = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Controls.BackupSets
{
    /// <summary>
    /// Displays the full list of backup set cards in the left panel area.
    /// Handles the empty state and emits parent-level events for dialogs.
    /// </summary>
    public partial class RestoreBackupSetListControl : UserControl
    {
        /// <summary>
        /// Lazy means each illustration is decoded once, on first use, and the bitmap is then
        /// shared by every instance of the control.
        /// </summary>
        private static readonly Lazy<ImageSource> EmptyImage = new(() => LoadIllustration("empty-restore-56.png"));
        private static readonly Lazy<ImageSource> EmptyAttentionImage = new(() => LoadIllustration("empty-restore-attention-56.png"));

        private static ImageSource LoadIllustration(string fileName)
        {
            var img = new BitmapImage(new Uri(
                "pack://application:,,,/MelsaRa.Shared.Lib.Images;component/Resources/illustrations/" + fileName));
            // Freezing makes the bitmap read-only, which lets one static instance be shared across
            // controls and threads.
            img.Freeze();
            return img;
        }

        // --- Mode dependency property ---------------------------------------
        // Restore and Tasks both use this control over the same data. In Tasks
        // mode sets without a backup plan are excluded from the list.

        /// <summary>
        /// Which card mode every card in this list is shown in.
        /// </summary>
        public BackupSetCardMode Mode
        {
            get => (BackupSetCardMode)GetValue(ModeProperty);
            set => SetValue(ModeProperty, value);
        }

        /// <summary>
        /// Defaults to Restore. Before Initialize has built a view model, OnModeChanged does
        /// nothing, and the new mode is simply read when the first view model is created.
        /// </summary>
        public static readonly DependencyProperty ModeProperty =
            DependencyProperty.Register(nameof(Mode), typeof(BackupSetCardMode),
                typeof(RestoreBackupSetListControl),
                new PropertyMetadata(BackupSetCardMode.Restore, OnModeChanged));

        private static void OnModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RestoreBackupSetListControl control) return;
            if (control._viewModel == null) return;

            // Only the flag is updated here. Clearing the signature makes the next Initialize
            // build a fresh view model even if its other inputs are unchanged.
            control._viewModel.ExcludeSetsWithoutPlan = control.IsTasksMode;
            control.InvalidateSignature();
        }

        private bool IsTasksMode => Mode == BackupSetCardMode.Tasks;
        // --------------------------------------------------------------------

        private RestoreBackupSetListViewModel? _viewModel;
        /// <summary>
        /// Signature of the state the current view model was built from; null means the next
        /// Initialize rebuilds regardless.
        /// </summary>
        private string? _listSignature;

        /// <summary>
        /// Each card-action event below is raised with the matching RestoreBackupSetViewModel row;
        /// when no row wraps the set, nothing is raised.
        /// </summary>
        public event Action<BackupSetViewModel, BackupFile, RestoreNavigationContext>? RestoreRequested;
        public event Action<RestoreBackupSetViewModel>? RunBackupAgainRequested;
        /// <summary>Explicit View details over the set's restore points.</summary>
        public event Action<RestoreBackupSetViewModel>? ViewDetailsRequested;
        public event Action<RestoreBackupSetViewModel>? EditScheduleRequested;
        /// <summary>
        /// One event covers both card actions: the bool is true for enable and false for disable.
        /// </summary>
        public event Action<RestoreBackupSetViewModel, bool>? ScheduleEnabledChangeRequested;
        public event Action<RestoreBackupSetViewModel>? DeleteTaskRequested;
        public event Action? ImportBackupRequested;
        public event Action? CreateBackupRequested;
        public event Action<RestoreBackupSetViewModel>? OpenLocationRequested;
        public event Action<RestoreBackupSetViewModel>? MoveBackupRequested;
        public event Action<RestoreBackupSetViewModel>? DeleteBackupRequested;
        public event Action<RestoreBackupSetViewModel>? PropertiesRequested;

        public RestoreBackupSetListControl()
        {
            InitializeComponent();
        }

        public RestoreBackupSetListViewModel? ViewModel => _viewModel;

        /// <summary>
        /// Initializes the list with a full backup set collection and applies the current restore navigation context filter.
        /// The rebuild is skipped when the state signature hasn't changed — refresh paths still
        /// call Refresh() explicitly when content actually moves.
        /// </summary>
        public void Initialize(BackupSetCollectionViewModel backupSets, RestoreNavigationContext context = RestoreNavigationContext.Protection)
        {
            // The filter comes from the current view model, or default on the first call, so a
            // filter set through SetTaskTypeFilter takes part in the comparison.
            var sig = RestoreBackupSetListViewModel.BuildStateSignature(
                backupSets, context, _viewModel?.TaskTypeFilter ?? default, IsTasksMode, GroupListKey);

            // On an identical signature the existing list and subscriptions are kept, but the
            // empty-state copy is still reapplied from the fresh collection count.
            if (_viewModel != null && sig == _listSignature)
            {
                ApplyEmptyStateCopy(context, backupSets.Count > 0);
                return;
            }

            _listSignature = sig;

            // Detaching only unsubscribes. _viewModel still points at the old instance, and the
            // next statement reads its TaskTypeFilter into the new view model before replacing it.
            DetachViewModel();

            // These settings are applied before InitializeFiltered so the first fill already
            // honours Tasks-mode exclusion, the list key and the current task type filter.
            _viewModel = new RestoreBackupSetListViewModel { ExcludeSetsWithoutPlan = IsTasksMode, GroupListKey = GroupListKey, TaskTypeFilter = _viewModel?.TaskTypeFilter ?? default };

            AttachViewModel(_viewModel);
            // Handlers are attached before the fill, so any request the view model raises during
            // InitializeFiltered already reaches the forwarders.
            _viewModel.InitializeFiltered(backupSets, context);
            // DataContext is set only after the fill, so bindings first attach to an already
            // populated list.
            DataContext = _viewModel;
            ApplyEmptyStateCopy(context, backupSets.Count > 0);
        }

        /// <summary>Drop the cached signature; subsequent Initialize() will rebuild.</summary>
        private void InvalidateSignature()
        {
            _listSignature = null;
        }

        /// <summary>
        /// Picks the empty-state copy and illustration based on whether it's the
        /// "genuinely empty" case or the "filtered out" case. When sets exist on disk
        /// but the PC/Drives heatmap filter is hiding them, the empty state points at the filter.
        /// </summary>
        private void ApplyEmptyStateCopy(RestoreNavigationContext context, bool anySetsExist)
        {
            // Example: three sets exist and the context is PC, so filteredOut is true and the
            // attention image with the PC copy is shown. With zero sets, or in the Protection
            // context, the plain image and generic copy are used.
            bool filteredOut = anySetsExist
                && (context == RestoreNavigationContext.PC || context == RestoreNavigationContext.Drives);

            EmptyStateIcon.Source = filteredOut ? EmptyAttentionImage.Value : EmptyImage.Value;

            if (anySetsExist && context == RestoreNavigationContext.PC)
            {
                EmptyStateTitle.Text = SharedProps.RestoreBackupSet_EmptyState_PC_Title;
                EmptyStateText.Text = SharedProps.RestoreBackupSet_EmptyState_PC_Text;
            }
            else if (anySetsExist && context == RestoreNavigationContext.Drives)
            {
                EmptyStateTitle.Text = SharedProps.RestoreBackupSet_EmptyState_Drives_Title;
                EmptyStateText.Text = SharedProps.RestoreBackupSet_EmptyState_Drives_Text;
            }
            else
            {
                EmptyStateTitle.Text = SharedProps.RestoreBackupSet_EmptyState_Title;
                EmptyStateText.Text = SharedProps.RestoreBackupSet_EmptyState_Text;
            }
        }

        /// <summary>
        /// List key handed to the view model: "Tasks" on the Tasks surface, "BackupSets" otherwise.
        /// </summary>
        private string GroupListKey => IsTasksMode ? "Tasks" : "BackupSets";

        /// <summary>
        /// Refreshes the list from an updated backup set collection.
        /// </summary>
        public void Refresh(BackupSetCollectionViewModel backupSets)
        {
            // Does nothing before the first Initialize. This path refills the existing view model
            // in place, keeping its subscriptions and filter. It calls the view model's Initialize
            // rather than InitializeFiltered, so no context is passed.
            if (_viewModel == null) return;
            _viewModel.ExcludeSetsWithoutPlan = IsTasksMode;
            _viewModel.GroupListKey = GroupListKey;
            _viewModel.Initialize(backupSets);
            // The cached signature describes the state before this update, so it is cleared to
            // stop the next Initialize from skipping on it.
            InvalidateSignature();
        }

        public void SetTaskTypeFilter(TaskTypeFilter filter)
        {
            // An unchanged filter returns early and keeps the signature. A new filter is only
            // stored on the view model, and the cache is cleared.
            if (_viewModel == null || _viewModel.TaskTypeFilter == filter) return;
            _viewModel.TaskTypeFilter = filter;
            InvalidateSignature();
        }

        private void AttachViewModel(RestoreBackupSetListViewModel vm)
        {
            vm.RestoreFromSelectionRequested += OnRestoreFromSelectionRequested;
            vm.RunBackupRequested += OnRunBackupRequested;
            vm.ViewDetailsActionRequested += OnViewDetailsRequested;
            vm.RestoreActionRequested += OnRestoreActionRequested;
            vm.ViewRestorePointsRequested += OnViewRestorePointsRequested;
            vm.EditScheduleRequested += OnEditScheduleRequested;
            vm.EnableScheduleRequested += OnEnableScheduleRequested;
            vm.DisableScheduleRequested += OnDisableScheduleRequested;
            vm.DeleteTaskRequested += OnDeleteTaskRequested;
            vm.OpenLocationRequested += OnOpenLocationRequested;
            vm.MoveBackupRequested += OnMoveBackupRequested;
            vm.DeleteBackupRequested += OnDeleteBackupRequested;
            vm.PropertiesRequested += OnPropertiesRequested;
        }

        private void DetachViewModel()
        {
            if (_viewModel == null) return;
            _viewModel.RestoreFromSelectionRequested -= OnRestoreFromSelectionRequested;
            _viewModel.RunBackupRequested -= OnRunBackupRequested;
            _viewModel.ViewDetailsActionRequested -= OnViewDetailsRequested;
            _viewModel.RestoreActionRequested -= OnRestoreActionRequested;
            _viewModel.ViewRestorePointsRequested -= OnViewRestorePointsRequested;
            _viewModel.EditScheduleRequested -= OnEditScheduleRequested;
            _viewModel.EnableScheduleRequested -= OnEnableScheduleRequested;
            _viewModel.DisableScheduleRequested -= OnDisableScheduleRequested;
            _viewModel.DeleteTaskRequested -= OnDeleteTaskRequested;
            _viewModel.OpenLocationRequested -= OnOpenLocationRequested;
            _viewModel.MoveBackupRequested -= OnMoveBackupRequested;
            _viewModel.DeleteBackupRequested -= OnDeleteBackupRequested;
            _viewModel.PropertiesRequested -= OnPropertiesRequested;
        }

        // --- Event forwarding ---

        private void OnRestoreFromSelectionRequested(BackupSetViewModel backupSetVm, BackupFile backupFile, RestoreNavigationContext context)
        {
            RestoreRequested?.Invoke(backupSetVm, backupFile, context);
        }

        private void OnRunBackupRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, RunBackupAgainRequested);

        private void OnViewDetailsRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, ViewDetailsRequested);

        /// <summary>
        /// Unlike the other forwarders, this one raises no control event; the matching row is
        /// handed back to the view model's RestoreLatest.
        /// </summary>
        private void OnRestoreActionRequested(BackupSetViewModel backupSetVm)
        {
            if (_viewModel == null) return;
            var restoreVm = FindRestoreVm(backupSetVm);
            if (restoreVm != null)
            {
                _viewModel.RestoreLatest(restoreVm);
            }
        }

        /// <summary>
        /// Viewing restore points and View details both raise ViewDetailsRequested, so the parent
        /// handles them as one action.
        /// </summary>
        private void OnViewRestorePointsRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, ViewDetailsRequested);

        private void OnEditScheduleRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, EditScheduleRequested);

        private void OnEnableScheduleRequested(BackupSetViewModel backupSetVm) =>
            InvokeScheduleToggle(backupSetVm, true);

        private void OnDisableScheduleRequested(BackupSetViewModel backupSetVm) =>
            InvokeScheduleToggle(backupSetVm, false);

        private void OnDeleteTaskRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, DeleteTaskRequested);

        private void OnOpenLocationRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, OpenLocationRequested);

        private void OnMoveBackupRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, MoveBackupRequested);

        private void OnDeleteBackupRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, DeleteBackupRequested);

        private void OnPropertiesRequested(BackupSetViewModel backupSetVm) =>
            InvokeBackupSetEvent(backupSetVm, PropertiesRequested);

        /// <summary>
        /// Subscribers are checked first, so the row search is skipped when nobody listens; a set
        /// with no matching row is dropped silently.
        /// </summary>
        private void InvokeBackupSetEvent(BackupSetViewModel backupSetVm, Action<RestoreBackupSetViewModel>? handler)
        {
            if (handler == null) return;
            var restoreVm = FindRestoreVm(backupSetVm);
            if (restoreVm != null)
            {
                handler(restoreVm);
            }
        }

        private void InvokeScheduleToggle(BackupSetViewModel backupSetVm, bool enabled)
        {
            if (ScheduleEnabledChangeRequested == null) return;
            var restoreVm = FindRestoreVm(backupSetVm);
            if (restoreVm != null)
            {
                ScheduleEnabledChangeRequested(restoreVm, enabled);
            }
        }

        /// <summary>
        /// Linear search comparing the wrapped BackupSetViewModel by reference. It returns the
        /// first match, or null before Initialize or when no row wraps that instance.
        /// </summary>
        private RestoreBackupSetViewModel? FindRestoreVm(BackupSetViewModel backupSetVm)
        {
            if (_viewModel == null) return null;
            foreach (var restoreVm in _viewModel.BackupSets)
            {
                if (restoreVm.BackupSetViewModel == backupSetVm)
                    return restoreVm;
            }
            return null;
        }

        /// <summary>
        /// The empty-state buttons raise parameterless events, and the parent decides what opens.
        /// </summary>
        private void ImportBackupButton_Click(object sender, RoutedEventArgs e)
        {
            ImportBackupRequested?.Invoke();
        }

        private void CreateBackupButton_Click(object sender, RoutedEventArgs e)
        {
            CreateBackupRequested?.Invoke();
        }
    }
}
