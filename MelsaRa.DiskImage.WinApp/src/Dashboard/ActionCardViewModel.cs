/*
 * A dashboard action card model built from plain auto-properties with no change notification, so
 * changes made after binding do not refresh the UI. Strings default to empty and Benefits to an
 * empty list, and benefits start collapsed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard
{
    /// <summary>
    /// Presents a context-aware dashboard action without exposing implementation types.
    /// </summary>
    public class ActionCardViewModel
    {
        public string Title { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public ImageSource Icon { get; set; }

        public ICommand Command { get; set; }

        public bool IsTrialRestricted { get; set; }

        public IReadOnlyList<string> Benefits { get; set; } = new List<string>();

        public bool CollapseBenefits { get; set; } = true;
    }
}
