using MelsaRa.DiskImage.Shared.Logic.Storage;
using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.Shared.UI.Support
{
    /// <summary>
    /// The product's list grid: keeps its sorting across item changes, filters by callback and keeps its column layout.
    /// </summary>
    public class DiskImageDataGrid : SortKeepingDataGrid
    {
        public DiskImageDataGrid()
        {
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            GridColumnLayoutTracker.Attach(this);
        }
    }
}
