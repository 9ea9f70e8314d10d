namespace MelsaRa.DiskImage.Shared.Logic.Storage
{
    /// <summary>One column of a grid view as the user left it.</summary>
    [Serializable]
    public class GridColumnState
    {
        public string Key { get; set; }
        public double Width { get; set; }
        public int DisplayIndex { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    /// <summary>The columns and sorting of one grid view.</summary>
    [Serializable]
    public class GridColumnLayout
    {
        public string ViewName { get; set; }
        public List<GridColumnState> Columns { get; set; } = new List<GridColumnState>();
        public string SortColumn { get; set; }
        public bool SortDescending { get; set; }
    }

    /// <summary>The column layouts of the grid views, kept with the user settings and keyed by view name.</summary>
    [Serializable]
    public class GridColumnLayoutStore
    {
        public List<GridColumnLayout> Layouts { get; set; } = new List<GridColumnLayout>();

        /// <summary>The stored layout of <paramref name="viewName"/>, or null.</summary>
        public GridColumnLayout Get(string viewName)
            => Layouts.FirstOrDefault(l => string.Equals(l.ViewName, viewName, StringComparison.Ordinal));

        /// <summary>Stores (or replaces) the layout of its view.</summary>
        public void Set(GridColumnLayout layout)
        {
            if (string.IsNullOrEmpty(layout?.ViewName))
                return;
            Layouts.RemoveAll(l => string.Equals(l.ViewName, layout.ViewName, StringComparison.Ordinal));
            Layouts.Add(layout);
        }
    }
}
