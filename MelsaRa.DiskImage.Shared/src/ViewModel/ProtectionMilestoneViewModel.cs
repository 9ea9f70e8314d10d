/*
 * Init-only data for one step of the protection journey: its displayed number, title, description,
 * whether it is done, and its status text.
 */
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public sealed class ProtectionMilestoneViewModel : ObservableObject
    {
        public string Number { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public bool IsCompleted { get; init; }
        public string StatusText { get; init; } = string.Empty;
    }
}
