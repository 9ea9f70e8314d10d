/*
 * Holds the cards in display order. Refresh fills a fresh instance with Fortress Mode first, then
 * startup media.
 */
using System.Collections.ObjectModel;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Recovery;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.ViewModels
{
    public class RecoveryLandingViewModel
    {
        public ObservableCollection<RecoveryOptionViewModel> Options { get; } = new();
    }
}
