/*
 * Shows the drives of a partition collection as rows of proportionally sized partition blocks and
 * turns mouse clicks into selection changes. Init subscribes to the collection and builds
 * DiskRows, and any later collection change rebuilds the rows and the legend. Two kinds of state
 * are kept apart: each item's Selected value in the collection, and each row's or block's
 * IsSelected highlight, which SyncAllHighlights derives from Selected. IsSelectionOnly,
 * SingleSelectionMode or neither (toggle) decide how a click changes them. _isSyncingSelection
 * stops SelectItem and the click handlers from re-entering while another pass runs. Block widths
 * are set as star columns on the ItemsControl's inner Grid when it loads and whenever it resizes.
 */
using MelsaRa.DiskImage.Shared.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    /// <summary>
    /// Interaktionslogik für ModernDiskManagerView.xaml
    /// </summary>
    public partial class ModernDiskManagerView : UserControl
    {
        // Minimale Breite für eine Partitions-Zelle (in Pixeln).
        private const double MinPartitionWidthPixels = 70.0;

        /// <summary>
        /// Holds the current source so Init can unsubscribe it before switching to another
        /// collection.
        /// </summary>
        private DiskImagePartitionCollectionViewModel? _collection;
        /// <summary>
        /// True while a click handler or SelectItem runs. While set, SelectItem, SyncHighlights and
        /// further single clicks return without doing anything, for example when a SelectionChanged
        /// subscriber calls SelectItem back.
        /// </summary>
        private bool _isSyncingSelection;
        /// <summary>
        /// Cleared and refilled in place rather than replaced, so bindings to this collection keep
        /// seeing the same instance.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DiskRowViewModel> DiskRows { get; } = new();

        /// <summary>
        /// When true, clicking a partition/disk only highlights that item.
        /// </summary>
        public bool IsSelectionOnly { get; set; }

        /// <summary>
        /// When true, clicking a partition/disk selects exactly that item (exclusive selection).
        /// </summary>
        public bool SingleSelectionMode { get; set; }

        /// <summary>
        /// Raised with the clicked drive or partition after a single click has updated selection
        /// and highlights. SelectItem and the sync methods do not raise it.
        /// </summary>
        public event EventHandler<DiskImagePartitionBaseViewModel>? SelectionChanged;
        public event EventHandler<DiskImagePartitionBaseViewModel>? ItemDoubleClicked;
        public ModernDiskManagerView()
        {
            InitializeComponent();
        }



        public void Init(DiskImagePartitionCollectionViewModel collection)
        {
            // Unhooking the previous collection stops its changes from rebuilding rows after Init
            // switches to another collection.
            if (_collection != null)
            {
                _collection.CollectionChanged -= Collection_CollectionChanged;
            }

            _collection = collection;
            _collection.CollectionChanged += Collection_CollectionChanged;
            RebuildDiskRows();
        }

        private void Collection_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change, including a single add or remove, rebuilds every row. Block IsSelected
            // flags start false on the new rows and are then synced from Selected.
            RebuildDiskRows();
            // In selection-only mode the rebuilt rows keep every highlight false, because
            // highlights there are click-driven and do not follow Selected.
            if (!IsSelectionOnly)
                SyncAllHighlights();
        }

        /// <summary>
        /// Unlike a collection change, this re-syncs highlights from Selected even in
        /// selection-only mode.
        /// </summary>
        public void Refresh()
        {
            RebuildDiskRows();
            SyncAllHighlights();
        }

        private void RebuildDiskRows()
        {
            DiskRows.Clear();

            if (_collection == null)
                return;

            // Every entry with IsDrive must be a DiskImagePartitionViewModel, or Cast throws
            // InvalidCastException.
            var drives = _collection
                .Where(p => p.IsDrive)
                .Cast<DiskImagePartitionViewModel>()
                .ToList();

            // Read once per rebuild, so a changed setting shows up on the next rebuild.
            bool showEmptyAreas = SharedConfig.AreEmptyRegionsAllowed;

            int diskIndex = 0;
            foreach (var drive in drives)
            {
                // Hidden drives are skipped before diskIndex is incremented, so indices stay
                // contiguous: drives A, hidden B and C get rows with indices 0 and 1.
                if (drive.IsRegionHidden)
                    continue;

                // Partitions are matched to their drive through ParentDisk.IsEqual and keep the
                // collection's order. Empty regions and empty space are included only when the
                // setting allows them.
                var partitions = _collection
                    .Where(p => !p.IsDrive
                        && !p.IsRegionHidden
                        && p is DiskImagePartitionViewModel pvm
                        && pvm.DiskImagePartition.ParentDisk != null
                        && drive.DiskImagePartition.IsEqual(pvm.DiskImagePartition.ParentDisk)
                        && (showEmptyAreas || (!pvm.IsEmptyRegion && !pvm.IsEmptySpace)))
                    .Cast<DiskImagePartitionViewModel>()
                    .ToList();

                var row = new DiskRowViewModel(drive, partitions, diskIndex);
                DiskRows.Add(row);
                diskIndex++;
            }

            UpdateLegendVisibility();
        }

        /// <summary>
        /// Shows a legend entry only if some block uses that category. Each block counts in exactly
        /// one category, checked as empty, then system, otherwise primary, so an empty block
        /// flagged as system counts only as unallocated.
        /// </summary>
        private void UpdateLegendVisibility()
        {
            bool hasPrimary = false;
            bool hasUnallocated = false;
            bool hasSystem = false;

            foreach (var row in DiskRows)
            {
                foreach (var p in row.Partitions)
                {
                    if (p.IsEmptyRegion)
                        hasUnallocated = true;
                    else if (p.IsSystemPartition)
                        hasSystem = true;
                    else
                        hasPrimary = true;
                }
            }

            LegendPrimary.Visibility = hasPrimary ? Visibility.Visible : Visibility.Collapsed;
            LegendUnallocated.Visibility = hasUnallocated ? Visibility.Visible : Visibility.Collapsed;
            LegendSystem.Visibility = hasSystem ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Called externally after the collection's Selected state changed
        /// (e.g. by backup type tab switch). Updates disk-row highlights.
        /// </summary>
        public void SelectItem(DiskImagePartitionBaseViewModel? item)
        {
            if (_isSyncingSelection) return;
            _isSyncingSelection = true;
            try
            {
                // IsSelectionOnly is tested before SingleSelectionMode, so it wins when both are
                // true. Here only the matching drive row or block is highlighted, compared by
                // reference, and Selected is left alone.
                if (IsSelectionOnly && item != null)
                {
                    foreach (var row in DiskRows)
                    {
                        row.IsSelected = ReferenceEquals(row.DriveViewModel, item);
                        foreach (var p in row.Partitions)
                            p.IsSelected = ReferenceEquals(p.PartitionViewModel, item);
                    }
                    return;
                }
                // A drive item highlights its row and all of its blocks, a partition item
                // highlights just its block, and every other row and block is cleared.
                if (SingleSelectionMode && item != null)
                {
                    foreach (var row in DiskRows)
                    {
                        if (ReferenceEquals(row.DriveViewModel, item))
                        {
                            row.IsSelected = true;
                            foreach (var p in row.Partitions) p.IsSelected = true;
                        }
                        else if (row.Partitions.Any(p => ReferenceEquals(p.PartitionViewModel, item)))
                        {
                            row.IsSelected = false;
                            foreach (var p in row.Partitions)
                                p.IsSelected = ReferenceEquals(p.PartitionViewModel, item);
                        }
                        else
                        {
                            row.IsSelected = false;
                            foreach (var p in row.Partitions) p.IsSelected = false;
                        }
                    }
                    return;
                }
                // When item is null or neither mode is set, the highlights are rebuilt from
                // Selected.
                SyncAllHighlights();
            }
            finally
            {
                _isSyncingSelection = false;
            }
        }

        /// <summary>
        /// Called when a backup type tab becomes active.
        /// Re-syncs highlight state without changing selection.
        /// </summary>
        public void SyncHighlights()
        {
            // Does nothing in selection-only mode, where highlights come from clicks and not from
            // Selected.
            if (IsSelectionOnly || _isSyncingSelection) return;
            SyncAllHighlights();
        }

        private void SyncAllHighlights()
        {
            foreach (var row in DiskRows)
            {
                // Selected is nullable and only true counts, so a drive whose Selected is null
                // gets no highlight.
                bool driveSelected = row.DriveViewModel.Selected == true;
                row.IsSelected = driveSelected;
                foreach (var p in row.Partitions)
                    p.IsSelected = (SingleSelectionMode && driveSelected)
                                   || (p.PartitionViewModel.Selected == true);
            }
        }

        private void DriveHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is DiskRowViewModel row)
            {
                // WPF reports the first press of a double click with ClickCount 1, so the
                // single-click branch has already run once before this branch raises
                // ItemDoubleClicked.
                if (e.ClickCount == 2)
                {
                    ItemDoubleClicked?.Invoke(this, row.DriveViewModel);
                    e.Handled = true;
                    return;
                }
                if (_isSyncingSelection)
                    return;

                _isSyncingSelection = true;
                try
                {
                    if (IsSelectionOnly)
                    {
                        // Highlights only the clicked row and clears every block highlight,
                        // without touching Selected.
                        foreach (var r in DiskRows)
                        {
                            r.IsSelected = r == row;
                            foreach (var p in r.Partitions) p.IsSelected = false;
                        }
                    }
                    else if (SingleSelectionMode)
                    {
                        // Makes the clicked drive the only Selected item and clears Selected on
                        // every partition, yet highlights all blocks of that row.
                        foreach (var r in DiskRows)
                        {
                            bool isThis = r == row;
                            r.DriveViewModel.Selected = isThis;
                            r.IsSelected = isThis;
                            foreach (var p in r.Partitions)
                            {
                                p.PartitionViewModel.Selected = false;
                                p.IsSelected = isThis;
                            }
                        }
                    }
                    else
                    {
                        // Toggle mode: null or false becomes true and true becomes false, then
                        // highlights are re-synced from Selected.
                        bool newValue = !row.DriveViewModel.Selected.GetValueOrDefault();
                        row.DriveViewModel.Selected = newValue;
                        SyncAllHighlights();
                    }

                    SelectionChanged?.Invoke(this, row.DriveViewModel);
                }
                finally
                {
                    _isSyncingSelection = false;
                }
            }
        }

        private void PartitionBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PartitionBlockViewModel block)
            {
                if (e.ClickCount == 2)
                {
                    ItemDoubleClicked?.Invoke(this, block.PartitionViewModel);
                    e.Handled = true;
                    return;
                }
                if (_isSyncingSelection)
                    return;

                _isSyncingSelection = true;
                try
                {
                    if (IsSelectionOnly)
                    {
                        // Highlights only the clicked block, compared by instance, and clears
                        // every row highlight, without touching Selected.
                        foreach (var row in DiskRows)
                        {
                            row.IsSelected = false;
                            foreach (var p in row.Partitions)
                                p.IsSelected = ReferenceEquals(p, block);
                        }
                    }
                    else if (SingleSelectionMode)
                    {
                        // Clears Selected on every drive and on every other partition, so the
                        // clicked partition is the only Selected item before highlights are
                        // re-synced.
                        foreach (var r in DiskRows)
                        {
                            r.DriveViewModel.Selected = false;
                            foreach (var p in r.Partitions)
                                p.PartitionViewModel.Selected = ReferenceEquals(p, block);
                        }
                        SyncAllHighlights();
                    }
                    else
                    {
                        // Toggle works as for drives: null or false becomes true and true becomes
                        // false.
                        bool newValue = !block.PartitionViewModel.Selected.GetValueOrDefault();
                        block.PartitionViewModel.Selected = newValue;
                        SyncAllHighlights();
                    }

                    SelectionChanged?.Invoke(this, block.PartitionViewModel);
                }
                finally
                {
                    _isSyncingSelection = false;
                }
            }
        }

        private void PartitionsItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ItemsControl itemsControl)
            {
                // SizeChanged recomputes the widths each time the control is resized after its
                // first layout.
                itemsControl.SizeChanged += PartitionsItemsControl_SizeChanged;
                UpdatePartitionWidths(itemsControl);
            }
        }

        private void PartitionsItemsControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is ItemsControl itemsControl)
            {
                UpdatePartitionWidths(itemsControl);
            }
        }

        /// <summary>
        /// Berechnet die proportionalen Breiten aller Partitionen basierend auf der
        /// tatsächlichen Festplattengröße (Partition.Size / DriveSize) und setzt diese
        /// als Star-Breiten in das interne Grid des ItemsControl.
        /// </summary>
        private void UpdatePartitionWidths(ItemsControl itemsControl)
        {
            // Before layout ActualWidth is 0, and the SizeChanged handler runs this again once a
            // size is known.
            if (itemsControl.ActualWidth <= 0)
                return;

            // If ItemsSource is not a sequence of blocks, or is empty, the current columns are
            // left as they are.
            var blocks = itemsControl.ItemsSource as IEnumerable<PartitionBlockViewModel>;
            if (blocks == null)
                return;

            var blockList = blocks.ToList();
            if (blockList.Count == 0)
                return;

            // The first Grid found depth-first is taken as the items panel, and columns are
            // applied only when such a Grid exists.
            var itemsGrid = FindVisualChild<Grid>(itemsControl);
            if (itemsGrid == null)
                return;

            // Nur die ColumnDefinitions neu aufbauen
            itemsGrid.ColumnDefinitions.Clear();

            // Summiere die ProportionalWidth aller Partitionen auf dieser "Zeile"
            // ProportionalWidth enthält bereits den MinProportionalWidth-Fallback für winzige Partitionen
            double totalProportional = blockList.Sum(p => p.ProportionalWidth);

            for (int i = 0; i < blockList.Count; i++)
            {
                var block = blockList[i];

                // Proportionale Stars berechnen: ProportionalWidth ist bereits aus Größenverhältnis
                double starValue = (block.ProportionalWidth / totalProportional) * 100.0;

                // ColumnDefinition mit minimaler Breite hinzufügen
                itemsGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(starValue, GridUnitType.Star),
                    MinWidth = MinPartitionWidthPixels
                });

                // Den ContentPresenter dem internen Grid in seine Spalte zuweisen
                var contentPresenter = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                // ContainerFromIndex returns null for items whose container has not been generated
                // yet, and those items are not assigned a column on this pass.
                if (contentPresenter != null)
                {
                    Grid.SetColumn(contentPresenter, i);
                }
            }
        }

        /// <summary>
        /// Visual-Tree-Hilfsmethode (Rekursiv) um die interne WPF <see cref="Grid"/> des ItemsControl zu finden.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Searches in depth-first preorder: the whole subtree of one child is searched before
            // the next child, and the first match is returned, or null if there is none.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    return typedChild;
                }

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }
    }
}
