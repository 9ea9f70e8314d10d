// Stand-in for the maker's MelsaRa.Shared.Lib.UI (not available): data grid that keeps its sorting when the items change and filters by a callback.
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelsaRa.Shared.Lib.UI.Controls
{
    public class SortKeepingDataGrid : DataGrid
    {
        private Func<object, bool> _filterItemCallback;

        public Func<object, bool> FilterItemCallback
        {
            get => _filterItemCallback;
            set
            {
                _filterItemCallback = value;
                RefreshFilter();
            }
        }

        public void RefreshFilter()
        {
            ICollectionView view = ItemsSource == null ? null : CollectionViewSource.GetDefaultView(ItemsSource);
            if (view == null)
                return;
            view.Filter = _filterItemCallback == null ? null : new Predicate<object>(_filterItemCallback);
            view.Refresh();
        }

        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            var sorting = Items.SortDescriptions.ToList();
            var sortedColumns = Columns.Select(c => (c, c.SortDirection)).ToList();
            base.OnItemsSourceChanged(oldValue, newValue);
            foreach (var sort in sorting)
                Items.SortDescriptions.Add(sort);
            foreach (var (column, direction) in sortedColumns)
                column.SortDirection = direction;
            RefreshFilter();
        }
    }
}
