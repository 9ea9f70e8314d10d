/*
 * A WPF wizard window that collects backup files the user wants to bring into the configured
 * backup sets, builds an import plan from them and commits it. Files enter as candidates in three
 * ways: picked one by one, picked as a folder, or found by a cancellable scan over chosen roots.
 * Each path is reduced to a key with ImportCandidate.KeyOf and checked against the files the
 * configured sets already reference, so duplicates are dropped and known files are flagged.
 * Starting the import runs BackupImportPlanner.Build on a worker thread, with progress marshalled
 * back through the Dispatcher, and the resulting plan is shown on the summary page. Finish commits
 * the plan and exposes the created sets through ImportedBackupSets. The fields _stage,
 * _scanPanelOpen and the two cancellation sources decide which panels and buttons are shown, and
 * each change goes back through UpdateSelectPanels and UpdateButtons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.DiskImage.Shared.Logic.BackupImport;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.DiskImage.Shared.UI.Support;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using AppResources = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Tools.ImportBackups
{
    using Tools = MelsaRa.DiskImage.Resources.Properties.Tools;

    /// <summary>
    /// Four-step import wizard (welcome, select, importing, summary).
    /// </summary>
    public partial class ImportBackupsDialog : Window
    {
        /// <summary>
        /// The stage order matches steps 1 to 4 in UpdateStepper, and Summary is the fallback arm
        /// in both switch expressions, so any unlisted value maps to the summary tab and step 4.
        /// </summary>
        private enum Stage { Welcome, Select, Importing, Summary }

        /// <summary>
        /// Sets returned by the import in <see cref="Finish"/>. Empty when the wizard was cancelled.
        /// </summary>
        public List<BackupSet> ImportedBackupSets { get; } = new List<BackupSet>();

        /// <summary>
        /// Bound through its default collection view, so FilterCandidate can hide already-imported
        /// entries without removing them; keys stay unique because AddCandidates checks them
        /// case-insensitively.
        /// </summary>
        private readonly ObservableCollection<ImportCandidate> _candidates = new ObservableCollection<ImportCandidate>();
        /// <summary>
        /// A plain List that raises no change notifications, so every change must be followed by
        /// ScanRootsList.Items.Refresh() to show up.
        /// </summary>
        private readonly List<BackupScanRoot> _scanRoots = new List<BackupScanRoot>();
        /// <summary>
        /// Rows of the importing page: starts with the selected candidates, grows when the planner
        /// reports added entries, and is the denominator of the progress bar.
        /// </summary>
        private readonly ObservableCollection<ImportCandidate> _progressRows = new ObservableCollection<ImportCandidate>();

        private Stage _stage = Stage.Welcome;
        /// <summary>
        /// Set only after a successful, non-cancelled Build; Finish treats null as nothing to
        /// commit.
        /// </summary>
        private BackupImportPlan _plan;
        /// <summary>
        /// Non-null exactly while a scan runs: UpdateButtons reads that as "scanning" and
        /// Close_Click cancels the scan instead of closing.
        /// </summary>
        private CancellationTokenSource _scanCancellation;
        /// <summary>
        /// Non-null while the planner runs, so Close_Click cancels the import rather than closing
        /// the window.
        /// </summary>
        private CancellationTokenSource _importCancellation;
        private bool _scanPanelOpen;
        /// <summary>
        /// Stays false until the constructor has wired the lists and chosen the first stage; the
        /// Update methods, RefreshCandidateView and SelectAll_Changed return early until then.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set in OnClosed; async methods check it after their awaits so they don't show messages
        /// or set a result on a window that is already gone.
        /// </summary>
        private bool _isClosed;

        public ImportBackupsDialog()
        {
            InitializeComponent();
            this.CenterWindow();

            // The same default view is fetched again in RefreshCandidateView, so the filter set
            // here is the one refreshed there.
            var view = CollectionViewSource.GetDefaultView(_candidates);
            view.Filter = FilterCandidate;
            CandidateList.ItemsSource = view;
            ImportProgressList.ItemsSource = _progressRows;
            ScanRootsList.ItemsSource = _scanRoots;

            // The welcome intro can be skipped.
            _stage = SharedConfig.UserSettings.ImportWizardWelcomeDismissed ? Stage.Select : Stage.Welcome;
            // Must be set before GoToStage, otherwise UpdateSelectPanels and UpdateButtons would
            // return early and leave panels and buttons in their XAML defaults.
            _ready = true;
            GoToStage(_stage);
        }

        /// <summary>
        /// Single entry point for stage changes: switches the tab, then restyles the stepper,
        /// select panels and footer from the new _stage.
        /// </summary>
        private void GoToStage(Stage stage)
        {
            _stage = stage;
            Pages.SelectedItem = stage switch
            {
                Stage.Welcome => WelcomeTab,
                Stage.Select => SelectTab,
                Stage.Importing => ProgressTab,
                _ => SummaryTab
            };

            UpdateStepper();
            UpdateSelectPanels();
            UpdateButtons();
        }

        private void UpdateStepper()
        {
            // Maps the stage to a 1-based step; Importing gives 3, so steps 1 and 2 are drawn as
            // reached, 3 as current and 4 as pending.
            int active = _stage switch { Stage.Welcome => 1, Stage.Select => 2, Stage.Importing => 3, _ => 4 };

            StyleStep(1, active, Step1Circle, Step1Number, Step1Label);
            StyleStep(2, active, Step2Circle, Step2Number, Step2Label);
            StyleStep(3, active, Step3Circle, Step3Number, Step3Label);
            StyleStep(4, active, Step4Circle, Step4Number, Step4Label);
        }

        /// <summary>
        /// Yields null when the key isn't found or isn't a Brush, and assigning that null clears
        /// the brush on the target property.
        /// </summary>
        private Brush Themed(string key)
        {
            return TryFindResource(key) as Brush;
        }

        private void StyleStep(int index, int active, Border circle, TextBlock number, TextBlock label)
        {
            // Each step is reached (before the active one), current (equal) or pending (after);
            // with active 3, step 2 is reached and gets the success brush.
            bool reached = index < active;
            bool current = index == active;

            Brush successBrush = Themed("StatusSuccessDarkBrush");
            Brush accentBrush = Themed("AccentBrush");

            circle.Background = current ? accentBrush : reached ? successBrush : Themed("SurfaceBrush");
            circle.BorderBrush = current ? accentBrush : reached ? successBrush : Themed("DividerStrongBrush");

            // Reached steps replace their number with a glyph from the icon font; current and
            // pending steps show their 1-based number in a text font.
            number.Text = reached ? "\uE73E" : index.ToString();
            // Falls back to a fixed icon font when the theme defines no AppIconFontFamily
            // resource.
            number.FontFamily = reached
                ? (TryFindResource("AppIconFontFamily") as FontFamily ?? new FontFamily("Segoe MDL2 Assets"))
                : new FontFamily("Segoe UI");
            number.Foreground = current || reached ? Brushes.White : Themed("TextSubtleBrush");

            label.Foreground = current ? Themed("TextPrimaryBrush") : reached ? Themed("TextMutedBrush") : Themed("TextSubtleBrush");
            label.FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private void UpdateSelectPanels()
        {
            if (!_ready)
            {
                return;
            }

            bool hasCandidates = _candidates.Count > 0;
            // The three panels exclude each other: scan panel when open, else the choices when
            // there are no candidates, else the list. The count includes candidates hidden by the
            // filter.
            ChoicesPanel.Visibility = (!_scanPanelOpen && !hasCandidates) ? Visibility.Visible : Visibility.Collapsed;
            ScanPanel.Visibility = _scanPanelOpen ? Visibility.Visible : Visibility.Collapsed;
            CandidateListPanel.Visibility = (!_scanPanelOpen && hasCandidates) ? Visibility.Visible : Visibility.Collapsed;

            SelectPageDescription.Text = _scanPanelOpen ? Tools.ImportWizard_Scan_Description
                : hasCandidates ? Tools.ImportWizard_Select_Description
                : Tools.ImportWizard_Select_Description_Empty;
            SelectPageTitle.Text = _scanPanelOpen ? Tools.ImportWizard_Scan_Title : Tools.ImportWizard_Select_Title;
        }

        private void UpdateButtons()
        {
            if (!_ready)
            {
                return;
            }

            bool scanning = _scanCancellation != null;
            // In the scan panel Back returns to the choices and is hidden while scanning; on the
            // select page it exists only when the welcome page hasn't been dismissed, since
            // Back_Click would go there.
            bool backVisible = _scanPanelOpen ? !scanning : (_stage == Stage.Select && !SharedConfig.UserSettings.ImportWizardWelcomeDismissed);
            BackButton.Visibility = backVisible ? Visibility.Visible : Visibility.Collapsed;

            switch (_stage)
            {
                case Stage.Welcome:
                    NextButton.Content = AppResources.Wizard_Next;
                    NextButton.IsEnabled = true;
                    FooterStatus.Text = string.Empty;
                    break;

                case Stage.Select:
                    if (_scanPanelOpen)
                    {
                        NextButton.Content = Tools.ImportWizard_Button_StartScan;
                        NextButton.IsEnabled = !scanning;
                        FooterStatus.Text = string.Empty;
                    }
                    else
                    {
                        NextButton.Content = Tools.ImportWizard_Button_StartImport;
                        // Needs at least one selected candidate, counted over all candidates
                        // including those hidden by the filter.
                        NextButton.IsEnabled = SelectedCount > 0 && !scanning;
                        FooterStatus.Text = DescribeSelection();
                    }
                    break;

                case Stage.Importing:
                    NextButton.Content = AppResources.Wizard_Next;
                    NextButton.IsEnabled = false;
                    break;

                case Stage.Summary:
                    NextButton.Content = AppResources.Button_Finish;
                    // Null-conditional comparison is false both for a null plan and for an empty
                    // one, so Finish stays disabled in either case.
                    NextButton.IsEnabled = _plan?.IsEmpty == false;
                    break;
            }

            // Close is always labelled as cancel; Close_Click decides whether it stops running
            // work or closes the window.
            CloseButton.Content = MelsaRa.Shared.Lib.UI.Properties.Resources.Button_Cancel;
        }

        private int SelectedCount => _candidates.Count(c => c.IsSelected);

        private string DescribeSelection()
        {
            // The denominator counts only selectable candidates: 2 selected out of 3 selectable
            // formats as (2, 3) even if the list holds more entries.
            int selectable = _candidates.Count(c => c.CanBeSelected);
            if (SelectedCount == 0)
            {
                return Tools.ImportWizard_Status_NothingSelected;
            }
            return string.Format(Tools.ImportWizard_Status_Selected, SelectedCount, selectable);
        }

        // Navigation

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Inside the select page Back first leaves the scan panel without changing the stage.
            if (_scanPanelOpen)
            {
                _scanPanelOpen = false;
                UpdateSelectPanels();
                UpdateButtons();
                return;
            }

            if (_stage == Stage.Select)
            {
                GoToStage(Stage.Welcome);
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            switch (_stage)
            {
                case Stage.Welcome:
                    // The setting is written only when the box is checked; leaving it unchecked
                    // never resets a stored true.
                    if (DoNotShowWelcomeAgain.IsChecked == true)
                    {
                        SharedConfig.UserSettings.ImportWizardWelcomeDismissed = true;
                        SharedConfig.UserSettings.Save(false);
                    }
                    GoToStage(Stage.Select);
                    break;

                // Importing has no case because Next is disabled during that stage.
                case Stage.Select:
                    if (_scanPanelOpen)
                    {
                        StartScan();
                    }
                    else
                    {
                        StartImport();
                    }
                    break;

                case Stage.Summary:
                    Finish();
                    break;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // While work runs, Cancel only requests cancellation: a cancelled scan keeps the
            // dialog open, while a cancelled import ends in CloseWithResult(false) inside
            // StartImport.
            if (_scanCancellation != null)
            {
                _scanCancellation.Cancel();
                return;
            }
            if (_importCancellation != null)
            {
                _importCancellation.Cancel();
                return;
            }
            CloseWithResult(false);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing by other means also cancels running work; the awaiting methods then find
            // _isClosed set once OnClosed has run.
            _scanCancellation?.Cancel();
            _importCancellation?.Cancel();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _isClosed = true;
            base.OnClosed(e);
        }

        private void CloseWithResult(bool result)
        {
            // Async continuations can finish after the window closed, so a second DialogResult
            // assignment and Close are skipped.
            if (_isClosed)
            {
                return;
            }
            DialogResult = result;
            Close();
        }

        // Choice page

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var files = FileDialogs.BrowseForBackupFiles(AppResources.BrowseForFile_OpenFile_Title, true, true, true);
            if (files == null || files.Count == 0)
            {
                return;
            }
            // Goes through AddCandidates, which resolves mapped drives, drops duplicates and flags
            // known files.
            AddCandidates(files, ImportCandidateOrigin.FromFile);
        }

        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = FileDialogs.BrowseForFolder(null);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }

            // Built on the UI thread because it reads _candidates; the worker only reads the
            // finished, case-insensitive set through the exclusion predicate.
            var exclude = BuildExcludeSet();
            List<string> found;
            using (new WaitCursor())
            {
                // Always scans subfolders and leaves system folders in, with no progress reporter
                // and no token, so this scan cannot be cancelled.
                found = await Task.Run(() => BackupFileScanner.Scan(new[] { folder }, true, false, path => exclude.Contains(ImportCandidate.KeyOf(path)), null, CancellationToken.None));
            }

            // The window may have closed while the scan was awaited.
            if (_isClosed)
            {
                return;
            }
            // Also empty when every file found was excluded as known or already listed.
            if (found.Count == 0)
            {
                MessageBoxEx.Show(Tools.ImportWizard_Scan_NoResult, Tools.ImportWizard_Scan_NoResult_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
                return;
            }
            AddCandidates(found, ImportCandidateOrigin.FromFile);
        }

        /// <summary>
        /// Union of keys referenced by configured sets and keys of current candidates, keeping the
        /// case-insensitive comparer from BuildKnownFileSet.
        /// </summary>
        private HashSet<string> BuildExcludeSet()
        {
            var exclude = BuildKnownFileSet();
            foreach (ImportCandidate candidate in _candidates)
            {
                exclude.Add(candidate.Key);
            }
            return exclude;
        }

        private void AddCandidates(IEnumerable<string> files, ImportCandidateOrigin origin)
        {
            var knownFiles = BuildKnownFileSet();
            // Also collects keys added during this call, so the same file appearing twice in one
            // input is added only once because the second Add returns false.
            var existing = new HashSet<string>(_candidates.Select(c => c.Key), StringComparer.OrdinalIgnoreCase);
            int added = 0;

            foreach (string file in files)
            {
                // Mapped drives are per-session; UNC paths survive a logoff and reboot.
                string path = NetworkDrivePathResolver.ResolveMappedDriveToUnc(file) ?? file;
                // The key is taken from the resolved path, so both the duplicate check and the
                // known-file check use the UNC form where one was found.
                string key = ImportCandidate.KeyOf(path);
                if (!existing.Add(key))
                {
                    continue;
                }
                _candidates.Add(new ImportCandidate(path, origin, knownFiles.Contains(key)));
                added++;
            }

            if (added > 0)
            {
                // Select all is re-checked only when something new was added; input made only of
                // duplicates leaves the user's current choice alone.
                SelectAllCheckBox.IsChecked = true;
            }

            // Adding always returns to the candidate list, closing the scan panel if it was open.
            _scanPanelOpen = false;
            RefreshCandidateView();
        }

        private static HashSet<string> BuildKnownFileSet()
        {
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no global settings or no sets, the set stays empty and no file counts as
            // already imported.
            BackupSetCollection backupSets = SharedConfig.GlobalSettings?.BackupSets;
            if (backupSets == null)
            {
                return known;
            }

            // Both loops iterate ToList snapshots rather than the live collections.
            foreach (BackupSet set in backupSets.ToList())
            {
                if (set.BackupFiles == null)
                {
                    continue;
                }
                foreach (BackupFile backupFile in set.BackupFiles.ToList())
                {
                    if (!string.IsNullOrEmpty(backupFile.Filename))
                    {
                        known.Add(ImportCandidate.KeyOf(backupFile.Filename));
                    }
                }
            }
            return known;
        }

        private void RemoveCandidates_Click(object sender, RoutedEventArgs e)
        {
            // ToList first, since removing from _candidates while enumerating the Where query
            // would break the enumeration; selected entries hidden by the filter are removed too.
            foreach (ImportCandidate candidate in _candidates.Where(c => c.IsSelected).ToList())
            {
                _candidates.Remove(candidate);
            }
            RefreshCandidateView();
        }

        private bool FilterCandidate(object item)
        {
            if (item is not ImportCandidate candidate)
            {
                return false;
            }
            // Already-imported entries are visible only while the hide box is unchecked;
            // everything else always passes.
            if (candidate.IsAlreadyImported)
            {
                return HideKnownCheckBox.IsChecked != true;
            }
            return true;
        }

        private void RefreshCandidateView()
        {
            if (!_ready)
            {
                return;
            }

            var view = CollectionViewSource.GetDefaultView(_candidates);
            view.Refresh();

            // Every file on the page was already imported: lift the filter once so the user sees the message.
            if (_candidates.Count > 0 && view.IsEmpty && HideKnownCheckBox.IsChecked == true)
            {
                HideKnownCheckBox.IsChecked = false;
                return;
            }

            UpdateSelectPanels();
            UpdateButtons();
        }

        private void HideKnown_Changed(object sender, RoutedEventArgs e)
        {
            RefreshCandidateView();
        }

        private void CandidateSelection_Changed(object sender, RoutedEventArgs e)
        {
            UpdateButtons();
        }

        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (!_ready)
            {
                return;
            }

            // Unchecked and indeterminate states both deselect.
            bool selected = SelectAllCheckBox.IsChecked == true;
            foreach (ImportCandidate candidate in _candidates)
            {
                // Known files keep their unchecked default; selecting them again only yields duplicate sets.
                if (candidate.CanBeSelected)
                {
                    candidate.IsSelected = selected;
                }
            }
            UpdateButtons();
        }

        // Scan panel

        private void OpenScanPanel_Click(object sender, RoutedEventArgs e)
        {
            // Roots are loaded only on the first open, so later opens keep user-added folders and
            // their selection.
            if (_scanRoots.Count == 0)
            {
                foreach (BackupScanRoot root in BackupFileScanner.GetScanRoots())
                {
                    _scanRoots.Add(root);
                }
                ScanRootsList.Items.Refresh();
            }

            _scanPanelOpen = true;
            ScanStatusPanel.Visibility = Visibility.Collapsed;
            UpdateSelectPanels();
            UpdateButtons();
        }

        private void AddScanFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = FileDialogs.BrowseForFolder(null);
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            // The same folder picked twice, ignoring case, is silently skipped.
            if (_scanRoots.Any(r => string.Equals(r.Path, folder, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _scanRoots.Add(new BackupScanRoot(folder, folder, null, true));
            ScanRootsList.Items.Refresh();
        }

        private async void StartScan()
        {
            // Guard against a second start while a scan is already running.
            if (_scanCancellation != null)
            {
                return;
            }

            List<string> roots = _scanRoots.Where(r => r.IsSelected).Select(r => r.Path).ToList();
            if (roots.Count == 0)
            {
                MessageBoxEx.Show(Tools.ImportWizard_Scan_NoLocation, Tools.ImportWizard_Scan_NoLocation_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
                return;
            }

            bool includeSubfolders = IncludeSubfolders.IsChecked == true;
            bool skipSystemFolders = SkipSystemFolders.IsChecked == true;
            // Snapshot taken on the UI thread before the worker starts; candidates are not read
            // again during the scan.
            var exclude = BuildExcludeSet();

            // Assigned before SetScanRunning so the UpdateButtons call inside it already sees a
            // running scan and disables Next and Back.
            _scanCancellation = new CancellationTokenSource();
            SetScanRunning(true);

            // Progress<T> created on the UI thread posts its callbacks back to that thread, so the
            // handler may update the text blocks.
            var progress = new Progress<BackupScanProgress>(state =>
            {
                ScanStatusText.Text = string.IsNullOrEmpty(state.CurrentFolder) ? string.Empty
                    : string.Format(Tools.ImportWizard_Scan_Searching, state.CurrentFolder);
                ScanCounterText.Text = string.Format(Tools.ImportWizard_Scan_Counters, state.FilesFound, state.FoldersVisited);
            });
            CancellationToken token = _scanCancellation.Token;

            List<string> found;
            try
            {
                // The token goes both to the scanner and to Task.Run, so cancellation before the
                // task starts also ends in OperationCanceledException.
                found = await Task.Run(() => BackupFileScanner.Scan(roots, includeSubfolders, skipSystemFolders, path => exclude.Contains(ImportCandidate.KeyOf(path)), progress, token), token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and failure both leave an empty list, so unless the window closed
                // they also reach the no-result message below.
                found = new List<string>();
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("ImportBackupsDialog: scan failed: " + ex.Message);
                found = new List<string>();
            }
            finally
            {
                _scanCancellation?.Dispose();
                // Cleared before SetScanRunning(false) so its UpdateButtons call sees no scan and
                // re-enables the footer.
                _scanCancellation = null;
                SetScanRunning(false);
            }

            if (_isClosed)
            {
                return;
            }
            if (found.Count == 0)
            {
                MessageBoxEx.Show(Tools.ImportWizard_Scan_NoResult, Tools.ImportWizard_Scan_NoResult_Title, MessageBoxButton.OK, MessageBoxImage.Information, false);
                UpdateButtons();
                return;
            }
            // Results join the list as scan-originated candidates and the panel switches back to
            // the list.
            AddCandidates(found, ImportCandidateOrigin.FromScan);
        }

        private void SetScanRunning(bool running)
        {
            ScanStatusPanel.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            AddScanFolderButton.IsEnabled = !running;
            ScanRootsList.IsEnabled = !running;
            IncludeSubfolders.IsEnabled = !running;
            SkipSystemFolders.IsEnabled = !running;
            UpdateButtons();
        }

        // Importing

        private async void StartImport()
        {
            // The same ImportCandidate objects serve as progress rows; their state and texts are
            // reset so a repeated run starts clean.
            var selected = _candidates.Where(c => c.IsSelected).ToList();
            if (selected.Count == 0)
            {
                return;
            }

            _progressRows.Clear();
            foreach (ImportCandidate candidate in selected)
            {
                candidate.State = ImportCandidateState.Pending;
                candidate.ProblemText = null;
                candidate.StatusText = null;
                _progressRows.Add(candidate);
            }

            GoToStage(Stage.Importing);
            // From here on Close_Click cancels the import instead of closing.
            _importCancellation = new CancellationTokenSource();
            CancellationToken token = _importCancellation.Token;
            UpdateImportProgress();

            // The planner calls these on the worker thread; Dispatcher.Invoke runs them
            // synchronously on the UI thread, so the worker waits until the row is added and
            // counts are redrawn.
            Action<ImportCandidate> onAdded = candidate => Dispatcher.Invoke(() =>
            {
                _progressRows.Add(candidate);
                UpdateImportProgress();
            });
            Action<ImportCandidate> onChanged = _ => Dispatcher.Invoke(UpdateImportProgress);

            BackupImportPlan plan;
            try
            {
                plan = await Task.Run(() => BackupImportPlanner.Build(selected, onAdded, onChanged, token), token);
            }
            catch (OperationCanceledException)
            {
                // The finally block still runs after this return, but finds the field null and
                // does nothing.
                _importCancellation?.Dispose();
                _importCancellation = null;
                CloseWithResult(false);
                return;
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("ImportBackupsDialog: import failed: " + ex.Message);
                // After a failure the user sees the message and returns to the select page with
                // the candidates intact.
                if (!_isClosed)
                {
                    MessageBoxEx.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error, false);
                    GoToStage(Stage.Select);
                }
                return;
            }
            finally
            {
                _importCancellation?.Dispose();
                _importCancellation = null;
            }

            // The planner can report cancellation through WasCancelled instead of throwing; both
            // paths close the dialog with false.
            if (plan.WasCancelled || _isClosed)
            {
                CloseWithResult(false);
                return;
            }

            _plan = plan;
            ShowSummary(plan);
        }

        private void UpdateImportProgress()
        {
            int total = _progressRows.Count;
            // Finished rows are those Successful or Failed; 4 rows with one of each give 2 of 4
            // and a bar value of 50.
            int done = _progressRows.Count(c => c.State == ImportCandidateState.Successful || c.State == ImportCandidateState.Failed);
            // A zero total would divide by zero, so the bar shows 0 instead.
            ImportProgressBar.Value = total == 0 ? 0 : (double)done / total * 100d;
            ImportProgressText.Text = string.Format(Tools.ImportWizard_Import_Progress, done, total);
        }

        // Summary

        private void ShowSummary(BackupImportPlan plan)
        {
            SummarySetList.ItemsSource = plan.Sets;

            // The singular description is used for zero or one set.
            SummaryDescription.Text = plan.Sets.Count > 1
                ? string.Format(Tools.ImportWizard_Summary_Description_Multi, plan.Sets.Count)
                : Tools.ImportWizard_Summary_Description_Single;

            // With 7 files imported and 2 failed, attempted is 9 and the partial banner gets (7,
            // 9, 2).
            int attempted = plan.ImportedFileCount + plan.Failed.Count;
            if (plan.Failed.Count == 0)
            {
                SummaryBanner.Background = Themed("StatusSuccessBackgroundBrush");
                SummaryBanner.BorderBrush = Themed("StatusSuccessBrush");
                SummaryBannerIcon.SetResourceReference(ContentControl.ContentTemplateProperty, "Status.Success");
                SummaryBannerText.Text = string.Format(Tools.ImportWizard_Summary_Banner_All, plan.ImportedFileCount);
            }
            else
            {
                SummaryBanner.Background = Themed("StatusWarningBackgroundBrush");
                SummaryBanner.BorderBrush = Themed("StatusWarningBorderBrush");
                SummaryBannerIcon.SetResourceReference(ContentControl.ContentTemplateProperty, "Status.Warning");
                SummaryBannerText.Text = string.Format(Tools.ImportWizard_Summary_Banner_Partial, plan.ImportedFileCount, attempted, plan.Failed.Count);
            }

            FailedCard.Visibility = plan.Failed.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FailedList.ItemsSource = plan.Failed;
            FailedTitle.Text = string.Format(Tools.ImportWizard_Summary_Failed_Title, plan.Failed.Count);

            FooterStatus.Text = string.Empty;
            // Called last so UpdateButtons sees _plan, which StartImport set before calling here,
            // and can enable Finish.
            GoToStage(Stage.Summary);
        }

        private void ResetSetName_Click(object sender, RoutedEventArgs e)
        {
            // Each set row has its own button whose DataContext is that row's plan item.
            if (sender is Button button && button.DataContext is ImportedBackupSetPlan set)
            {
                set.ResetToSuggestedName();
            }
        }

        private void Finish()
        {
            // Without a plan there is nothing to commit and the dialog closes with false.
            if (_plan == null)
            {
                CloseWithResult(false);
                return;
            }

            using (new WaitCursor())
            {
                // Commit runs on the UI thread under a wait cursor, and its sets are kept in the
                // public list before the window closes.
                ImportedBackupSets.AddRange(BackupImportPlanner.Commit(_plan));
            }

            // The dialog reports true only when the commit returned at least one set.
            CloseWithResult(ImportedBackupSets.Count > 0);
        }
    }
}
