using MelsaRa.Shared.Lib.UI.Controls;

namespace MelsaRa.DiskImage.Shared.UI.Support
{
    /// <summary>
    /// The product's list grid: keeps its sorting across item changes and filters by callback.
    /// </summary>
    public class DiskImageDataGrid : SortKeepingDataGrid
    {
        public DiskImageDataGrid()
        {
            CanUserAddRows = false;
            CanUserDeleteRows = false;
        }
    }
}
