/*
 * Plain data for one recovery card and its label/value detail rows. Properties are set while the
 * card is built and raise no change notifications, so new values appear only when a new instance
 * is bound. The Has* properties are derived from other properties and tell the view whether the
 * optional parts have anything to show.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using MelsaRa.DiskImage.Shared.Recovery;

namespace MelsaRa.DiskImage.WinApp.UI.Recovery.ViewModels
{
    public class RecoveryDetailViewModel
    {
        public RecoveryDetailViewModel(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; }
        public string Value { get; }
    }

    public class RecoveryOptionViewModel
    {
        public System.Windows.Media.ImageSource? IconSource { get; set; }
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Stays -1 unless set; both card builders set their own value.
        /// </summary>
        public int HelpID { get; set; } = -1;

        public string Description { get; set; } = string.Empty;
        public string WhenNeeded { get; set; } = string.Empty;
        public bool HasWhenNeeded => !string.IsNullOrEmpty(WhenNeeded);
        public RecoveryStatus Status { get; set; } = RecoveryStatus.NotInstalled;
        public string StatusText { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, so HasDetails is false until rows are assigned.
        /// </summary>
        public IReadOnlyList<RecoveryDetailViewModel> Details { get; set; } = new List<RecoveryDetailViewModel>();
        public bool HasDetails => Details.Count > 0;
        public string PrimaryButtonText { get; set; } = string.Empty;
        public ICommand? PrimaryCommand { get; set; }
        public string SecondaryButtonText { get; set; } = string.Empty;
        public ICommand? SecondaryCommand { get; set; }
        /// <summary>
        /// Needs both a command and text. A configured Fortress Mode card has both, so this is
        /// true; a startup media card has neither, so it is false.
        /// </summary>
        public bool HasSecondary => SecondaryCommand != null && !string.IsNullOrEmpty(SecondaryButtonText);
        public string TertiaryButtonText { get; set; } = string.Empty;
        public ICommand? TertiaryCommand { get; set; }
        public bool HasTertiary => TertiaryCommand != null && !string.IsNullOrEmpty(TertiaryButtonText);
        /// <summary>
        /// An empty string makes HasHint false; both builders use this for configured items.
        /// </summary>
        public string Hint { get; set; } = string.Empty;
        public bool HasHint => !string.IsNullOrEmpty(Hint);
    }
}
