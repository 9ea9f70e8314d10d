/*
 * Lets the user pick a target partition or drive, backed by SelectTargetPartitionDialogViewModel,
 * which validates each candidate against the given context. The constructor builds the view model,
 * initialises the partition control and restores a prior selection by UniqueID. Grid event hooks
 * are attached only once the window has loaded. Each exit records its outcome in its own property:
 * SelectedTarget and ValidationResult on select, TargetRemoved on removal, SystemRestoreRequest
 * for the recovery hint and RefreshRequested for a refresh. DialogResult is true only for select
 * and remove.
 */
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.Shared.Lib.UI.Support;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Dialogs
{
    public partial class SelectTargetPartitionDialog : Window
    {
        private readonly SelectTargetPartitionDialogViewModel _viewModel;
        /// <summary>
        /// Set only when the caller allows restarting into recovery; it decides which
        /// SystemRestoreHintAction the hint button produces.
        /// </summary>
        private readonly bool _canRestartIntoRecovery;

        public DiskImagePartitionBaseViewModel SelectedTarget { get; private set; }
        public TargetPartitionValidationResult ValidationResult { get; private set; }
        public bool TargetRemoved { get; private set; }
        public SystemRestoreHintAction SystemRestoreRequest { get; private set; }
        public bool RefreshRequested { get; private set; }

        public SelectTargetPartitionDialog(
            DiskImagePartitionCollectionViewModel partitions,
            TargetPartitionSelectionContext context,
            MelsaRa.DiskImage.Shared.ViewModel.ITargetPartitionSelectionValidator validator,
            DiskImagePartitionBaseViewModel existingSelection = null,
            bool canRestartIntoRecovery = false,
            bool canRefresh = false)
        {
            InitializeComponent();

            // The hint text and button caption are replaced only in this case; otherwise whatever
            // the XAML defines stays.
            if (canRestartIntoRecovery)
            {
                SystemRestoreHintDetail.Text = MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_SystemRestoreHint_DetailReady;
                SystemRestoreHintButton.Content = MelsaRa.DiskImage.Resources.Properties.Resources.RestartAndRestore_Button;
                _canRestartIntoRecovery = true;
            }

            // Passing whether a previous selection exists lets the view model expose
            // HasExistingTarget.
            _viewModel = new SelectTargetPartitionDialogViewModel(partitions, context, validator, existingSelection != null);
            DataContext = _viewModel;

            // Reuses the results the view model computed once in its constructor instead of
            // validating each partition again.
            MelsaRa.DiskImage.Shared.ViewModel.TargetSuitabilityMarking.Apply(
                _viewModel.ValidationResults.Select(entry => (entry.Partition, entry.ValidationResult)),
                context);

            // Only when refresh is allowed does the control get a way to end this dialog through
            // RequestRefresh.
            if (canRefresh)
                PartitionControl.RefreshDrivesCallback = RequestRefresh;

            PartitionControl.Init(partitions, false);

            // The prior selection is looked up by UniqueID in the current list, so the selected
            // object is one the list actually contains; with no match, or no UniqueID, the dialog
            // opens with nothing selected.
            if (existingSelection != null && existingSelection.UniqueID != null)
            {
                UniqueID existingUniqueID = existingSelection.UniqueID;
                DiskImagePartitionBaseViewModel matchingPartition = partitions
                    .OfType<DiskImagePartitionBaseViewModel>()
                    .FirstOrDefault(p => p.UniqueID != null && p.UniqueID.Equals(existingUniqueID));
                if (matchingPartition != null)
                    _viewModel.SelectedPartition = matchingPartition;
            }

            WindowEx.CenterWindow(this);

            // Hooking grid events and pushing the restored selection into the grid wait for
            // Loaded; every step there tolerates a null inner grid.
            Loaded += SelectTargetPartitionDialog_Loaded;
        }

        private void SelectTargetPartitionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            HookSelectionEvents();
            HookRowLoading();

            // The SelectionChanged hook is attached just above, so selecting the restored item
            // here also flows back into the view model and refreshes the summary.
            if (_viewModel.SelectedPartition != null)
            {
                DataGrid dataGrid = PartitionControl.InternalModernDataGrid;
                if (dataGrid != null)
                {
                    dataGrid.SelectedItem = _viewModel.SelectedPartition;
                    dataGrid.ScrollIntoView(_viewModel.SelectedPartition);
                }
            }

            // Runs even with no selection, so the summary shows the no-selection text and the
            // NoneSelected status.
            UpdateTargetSummary();
        }

        /// <summary>
        /// Copies the view model's summary text, helper text and status onto the partition control
        /// by hand, so every change of selection has to be followed by a call here.
        /// </summary>
        private void UpdateTargetSummary()
        {
            PartitionControl.SelectionSummaryText = _viewModel.TargetSummaryText;
            PartitionControl.SelectionSummaryHelperText = _viewModel.TargetSummaryHelperText;
            PartitionControl.SelectionSummaryStatus = _viewModel.TargetSummaryStatus;
            PartitionControl.ShowSelectionSummary = true;
        }

        private void HookSelectionEvents()
        {
            DataGrid dataGrid = PartitionControl.InternalModernDataGrid;
            if (dataGrid != null)
            {
                dataGrid.SelectionChanged += (s, args) =>
                {
                    // Only the first newly added item is used; a pure deselection adds nothing and
                    // leaves the view model's previous selection in place.
                    if (args.AddedItems.Count > 0 && args.AddedItems[0] is DiskImagePartitionBaseViewModel selected)
                    {
                        _viewModel.SelectedPartition = selected;
                        UpdateTargetSummary();
                    }
                };
            }
        }

        private void HookRowLoading()
        {
            DataGrid dataGrid = PartitionControl.InternalModernDataGrid;
            if (dataGrid != null)
                dataGrid.LoadingRow += ModernDataGrid_LoadingRow;
        }

        private void ModernDataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Invalid targets are dimmed to 0.6 opacity, except drive rows, which stay fully
            // opaque even when invalid; the explicit 1.0 branch resets a row that was dimmed for
            // an earlier item.
            if (e.Row.DataContext is DiskImagePartitionBaseViewModel partition)
            {
                TargetPartitionValidationResult validation = _viewModel.GetValidationFor(partition);
                if (!validation.IsValid && !partition.IsDrive)
                    e.Row.Opacity = 0.6;
                else
                    e.Row.Opacity = 1.0;
            }
        }

        #region OnClick

        private void SelectTargetButton_Click(object sender, RoutedEventArgs e)
        {
            // The validation result is read at click time for the current selection, and it is
            // null when nothing is selected.
            SelectedTarget = _viewModel.SelectedPartition;
            ValidationResult = _viewModel.CurrentValidationResult;
            DialogResult = true;
            Close();
        }

        private void RemoveTargetButton_Click(object sender, RoutedEventArgs e)
        {
            // Removal needs confirmation; answering No leaves the dialog open and every result
            // property unchanged.
            if (MessageBox.Show(MelsaRa.DiskImage.Resources.Properties.Resources.SelectTargetPartitionDialog_RemoveTargetConfirmation, _viewModel.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                SelectedTarget = null;
                ValidationResult = null;
                TargetRemoved = true;
                DialogResult = true;
                Close();
            }
        }

        private void OpenRecoveryButton_Click(object sender, RoutedEventArgs e)
        {
            // Yields RestartAndRestore when a recovery restart was allowed, otherwise
            // OpenRecovery; DialogResult is false, so callers must read SystemRestoreRequest to
            // notice this exit.
            SystemRestoreRequest = _canRestartIntoRecovery ? SystemRestoreHintAction.RestartAndRestore : SystemRestoreHintAction.OpenRecovery;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Called by the partition control only when refresh was allowed; closing with false and
        /// RefreshRequested set lets the caller tell a refresh from a cancel.
        /// </summary>
        private void RequestRefresh()
        {
            RefreshRequested = true;
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves every result property at its default, which separates it from the
            // refresh and recovery exits that also return false.
            DialogResult = false;
            Close();
        }

        #endregion OnClick
    }
}
