// Stand-in for the maker's CheckAndRepair library (not available): what the check-and-repair dialog shows.
namespace MelsaRa.Shared.CheckAndRepair.Library
{
    public class CheckAndRepairParameters
    {
        public string ProductName { get; set; }
        public int HelpID { get; set; } = -1;
    }
}
