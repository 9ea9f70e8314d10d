using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.Shared.Base
{
    /// <summary>
    /// Wizard page that lists file objects (backups, partitions, files) in a sort-keeping grid.
    /// Derived pages name their grid in SortKeepingDataGrid and rebuild it in UpdateDataContext.
    /// </summary>
    public class BaseFilesControl : BaseControl
    {
        public SortKeepingDataGrid SortKeepingDataGrid { get; set; }

        /// <summary>Lets a page narrow the collection before it is shown; unchanged by default.</summary>
        protected virtual IEnumerable GetFileObjectCollection(IEnumerable fileObjectCollection) => fileObjectCollection;

        public virtual void UpdateDataContext()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void RefreshFilter()
        {
            SortKeepingDataGrid?.RefreshFilter();
        }

        protected void SetItemSource(IEnumerable fileObjectCollection)
        {
            if (SortKeepingDataGrid != null)
                SortKeepingDataGrid.ItemsSource = fileObjectCollection == null ? null : GetFileObjectCollection(fileObjectCollection);
        }

        protected void BaseFilesControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateDataContext();
        }

        /// <summary>
        /// Right click on a column header offers to show or hide the grid's columns; the last
        /// visible column stays.
        /// </summary>
        protected void BaseFilesControl_DataGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DataGrid grid = SortKeepingDataGrid;
            if (grid == null || sender is not DataGridColumnHeader)
                return;

            var menu = new ContextMenu();
            foreach (DataGridColumn column in grid.Columns)
            {
                if (column.Header is not string header || string.IsNullOrEmpty(header))
                    continue;
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = column.Visibility == Visibility.Visible };
                item.Click += (_, _) =>
                {
                    if (!item.IsChecked && grid.Columns.Count(c => c.Visibility == Visibility.Visible) <= 1)
                        item.IsChecked = true;
                    column.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed;
                };
                menu.Items.Add(item);
            }
            if (menu.Items.Count == 0)
                return;
            menu.PlacementTarget = (UIElement)sender;
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
