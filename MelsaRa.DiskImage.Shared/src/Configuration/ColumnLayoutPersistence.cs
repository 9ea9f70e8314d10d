using MelsaRa.DiskImage.Shared.Logic.Storage;

namespace MelsaRa.DiskImage.Shared.Configuration
{
    /// <summary>Where the grids load their column layouts from and how they ask for them to be stored (set by the app at startup).</summary>
    public static class ColumnLayoutPersistence
    {
        public static Func<GridColumnLayoutStore> StoreProvider { get; set; }
        public static Action SaveRequested { get; set; }
    }
}
