/*
 * Ties a DataGrid's column widths, order, visibility and sort to a stored layout. Attach hooks
 * Loaded to restore and Unloaded to save. Both use a view name made from the nearest UserControl
 * ancestor's type and the grid's name. Columns are matched by a key taken from SortMemberPath or
 * the header. Storage goes through ColumnLayoutPersistence's store provider and its save callback,
 * and without a store nothing is restored or saved.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaRa.DiskImage.Shared.Configuration;

namespace MelsaRa.DiskImage.Shared.Logic.Storage
{
    /// <summary>Restores a grid's columns and sorting when it is shown and keeps them when the user leaves it.</summary>
    public static class GridColumnLayoutTracker
    {
        /// <summary>
        /// The view name lives in the closure and is resolved on the first Loaded, when the grid
        /// has visual parents. If the grid unloads without ever loading, the name is still null and
        /// Save does nothing.
        /// </summary>
        public static void Attach(DataGrid grid)
        {
            string viewName = null;
            grid.Loaded += (s, e) =>
            {
                // The name found first is kept across later reloads.
                viewName ??= GetViewName(grid);
                Restore(grid, viewName);
            };
            grid.Unloaded += (s, e) => Save(grid, viewName);
        }

        // The control holding the grid names the view.
        private static string GetViewName(DataGrid grid)
        {
            // Walks up the visual tree to the first UserControl; a grid named "JobsGrid" inside
            // BackupView gets "BackupView.JobsGrid". Without such an ancestor the name is null.
            DependencyObject parent = grid;
            while ((parent = VisualTreeHelper.GetParent(parent)) != null && parent is not UserControl)
            {
            }
            return parent == null ? null : parent.GetType().Name + "." + grid.Name;
        }

        /// <summary>
        /// A null column, or one with neither sort path nor header, gets a null key; Save leaves
        /// such columns out.
        /// </summary>
        private static string GetColumnKey(DataGridColumn column)
            => !string.IsNullOrEmpty(column?.SortMemberPath) ? column.SortMemberPath : column?.Header?.ToString();

        private static void Restore(DataGrid grid, string viewName)
        {
            var layout = viewName == null ? null : ColumnLayoutPersistence.StoreProvider?.Invoke()?.Get(viewName);
            if (layout == null)
                return;
            // States are applied in ascending DisplayIndex order because setting one column's
            // index shifts the others.
            foreach (var state in layout.Columns.OrderBy(c => c.DisplayIndex))
            {
                var column = grid.Columns.FirstOrDefault(c => state.Key != null && GetColumnKey(c) == state.Key);
                if (column == null)
                    continue;
                // Star-sized columns keep their proportional width, and a stored width of 0 is
                // ignored.
                if (!column.Width.IsStar && state.Width > 0)
                    column.Width = new DataGridLength(state.Width);
                column.Visibility = state.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                // An index outside the current columns is skipped, e.g. 7 when the grid has 5
                // columns.
                if (state.DisplayIndex >= 0 && state.DisplayIndex < grid.Columns.Count)
                    column.DisplayIndex = state.DisplayIndex;
            }
            var sorted = grid.Columns.FirstOrDefault(c => layout.SortColumn != null && GetColumnKey(c) == layout.SortColumn);
            // Sorting needs a member path, so a column matched only by its header is not sorted.
            if (sorted == null || string.IsNullOrEmpty(sorted.SortMemberPath))
                return;
            var direction = layout.SortDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Clears every column's arrow and the existing sort descriptions so that the restored
            // column is the only sort.
            foreach (var column in grid.Columns)
                column.SortDirection = null;
            grid.Items.SortDescriptions.Clear();
            grid.Items.SortDescriptions.Add(new SortDescription(sorted.SortMemberPath, direction));
            sorted.SortDirection = direction;
        }

        private static void Save(DataGrid grid, string viewName)
        {
            var store = ColumnLayoutPersistence.StoreProvider?.Invoke();
            if (store == null || viewName == null || grid.Columns.Count == 0)
                return;
            // Takes the first column with a sort direction. With none, GetColumnKey(null) gives
            // null, so SortColumn is null and SortDescending is false.
            var sorted = grid.Columns.FirstOrDefault(c => c.SortDirection != null);
            store.Set(new GridColumnLayout
            {
                ViewName = viewName,
                Columns = grid.Columns.Where(c => GetColumnKey(c) != null).Select(c => new GridColumnState
                {
                    Key = GetColumnKey(c),
                    Width = c.ActualWidth,
                    DisplayIndex = c.DisplayIndex,
                    IsVisible = c.Visibility == Visibility.Visible
                }).ToList(),
                SortColumn = GetColumnKey(sorted),
                SortDescending = sorted?.SortDirection == ListSortDirection.Descending
            });
            // Set only changes the in-memory store; writing it out is left to the host's callback.
            ColumnLayoutPersistence.SaveRequested?.Invoke();
        }
    }
}
