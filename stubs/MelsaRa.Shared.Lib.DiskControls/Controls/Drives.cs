// Stand-in for the maker's MelsaRa.Shared.Lib.DiskControls (not available): drive and partition list with a simple partition map.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.Shared.Lib.DiskControls.Drives
{
    /// <summary>A row of the drive list: a drive, a partition or an empty region.</summary>
    public interface IDriveRow
    {
        string DisplayName { get; }
        IDriveRow ParentDrive { get; }
        bool IsHidden { get; }
        long FillGrade { get; }
        bool IsEmptyRegion { get; }
        string InfoTag { get; }
        bool HasCheckBox { get; }
        bool IsSelectable { get; }
        string StatusText { get; }
    }

    /// <summary>Bar of the rows' fill grades; the highlighted row is drawn stronger.</summary>
    public class PartitionMapControl : ItemsControl
    {
        private IDriveRow _highlighted;

        public PartitionMapControl()
        {
            var panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.RowsProperty, 1);
            ItemsPanel = new ItemsPanelTemplate(panel);
            Height = 28;
            Margin = new Thickness(0, 0, 0, 8);
        }

        internal IEnumerable Rows { get; set; }

        internal bool ShowEmptyAreas { get; set; }

        public void Highlight(IDriveRow row)
        {
            _highlighted = row;
            SyncHighlights();
        }

        public void Refresh()
        {
            Items.Clear();
            foreach (var row in Rows?.OfType<IDriveRow>().Where(r => !r.IsHidden && r.ParentDrive != null && (ShowEmptyAreas || !r.IsEmptyRegion)) ?? Enumerable.Empty<IDriveRow>())
                Items.Add(new ProgressBar { Value = row.FillGrade, Maximum = 100, Margin = new Thickness(1), ToolTip = row.DisplayName, Tag = row });
            SyncHighlights();
        }

        public void SyncHighlights()
        {
            foreach (var bar in Items.OfType<ProgressBar>())
                bar.Opacity = _highlighted == null || bar.Tag == _highlighted ? 1.0 : 0.5;
        }
    }

    public class DriveSelectionControl : UserControl
    {
        public static readonly DependencyProperty ShowEmptyAreasProperty = DependencyProperty.Register(nameof(ShowEmptyAreas), typeof(bool), typeof(DriveSelectionControl),
            new PropertyMetadata(false, (d, e) => ((DriveSelectionControl)d).PartitionMap.ShowEmptyAreas = (bool)e.NewValue));

        public DriveSelectionControl()
        {
            Grid = new SortKeepingDataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single };
            Grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Selected") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            check.SetBinding(IsEnabledProperty, new Binding(nameof(IDriveRow.IsSelectable)));
            check.SetBinding(VisibilityProperty, new Binding(nameof(IDriveRow.HasCheckBox)) { Converter = new BooleanToVisibilityConverter() });
            check.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((s, e) => CheckedChanged?.Invoke(this, EventArgs.Empty)));
            Grid.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = check } });
            Grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding(nameof(IDriveRow.DisplayName)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            Grid.Columns.Add(new DataGridTextColumn { Header = "Info", Binding = new Binding(nameof(IDriveRow.InfoTag)), IsReadOnly = true });
            Grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(IDriveRow.StatusText)), IsReadOnly = true });
            ExtraColumns.CollectionChanged += (s, e) =>
            {
                foreach (DataGridColumn column in e.NewItems ?? Array.Empty<DataGridColumn>())
                    Grid.Columns.Add(column);
            };
            Grid.SelectionChanged += (s, e) =>
            {
                if (Grid.SelectedItem is IDriveRow row)
                    RowClicked?.Invoke(this, row);
            };
            Grid.MouseDoubleClick += (s, e) =>
            {
                if (Grid.SelectedItem is IDriveRow row)
                    ItemActivated?.Invoke(this, row);
            };
            PartitionMap = new PartitionMapControl { Visibility = Visibility.Collapsed };
            DataContextChanged += (s, e) => PartitionMap.Rows = e.NewValue as IEnumerable;
            var dock = new DockPanel();
            DockPanel.SetDock(PartitionMap, Dock.Top);
            dock.Children.Add(PartitionMap);
            dock.Children.Add(Grid);
            Content = dock;
        }

        /// <summary>The rows come from the DataContext, a collection of IDriveRow.</summary>
        public SortKeepingDataGrid Grid { get; }

        /// <summary>Columns the host adds after the standard ones.</summary>
        public ObservableCollection<DataGridColumn> ExtraColumns { get; } = new ObservableCollection<DataGridColumn>();

        public PartitionMapControl PartitionMap { get; }

        /// <summary>Name of the host's column set; kept for the host, the standard columns are always shown.</summary>
        public string ColumnInitPreset { get; set; }

        public bool ShowEmptyAreas
        {
            get => (bool)GetValue(ShowEmptyAreasProperty);
            set => SetValue(ShowEmptyAreasProperty, value);
        }

        public bool IsSelectionOnly
        {
            get => Grid.IsReadOnly;
            set => Grid.IsReadOnly = value;
        }

        public bool SingleSelectionMode { get; set; }

        public event EventHandler CheckedChanged;
        public event EventHandler<IDriveRow> RowClicked;
        public event EventHandler<IDriveRow> ItemActivated;

        public void HighlightInMap(IDriveRow row) => PartitionMap.Highlight(row);

        public void AutoSizeColumns()
        {
            foreach (var column in Grid.Columns)
                if (!column.Width.IsStar)
                {
                    column.Width = 0;
                    column.Width = DataGridLength.Auto;
                }
        }
    }
}
