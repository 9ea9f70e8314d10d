/*
 * Observable list of partition row view models, base for concrete row collections.
 */
using System.Collections.ObjectModel;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public class DiskImagePartitionBaseCollectionViewModel : ObservableCollection<DiskImagePartitionBaseViewModel>
    {
    }
}
