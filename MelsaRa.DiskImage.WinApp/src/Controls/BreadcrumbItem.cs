/*
 * An immutable breadcrumb entry holding display text, an optional command and whether it marks the
 * current location. All values are fixed at construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskImage.WinApp.UI.Controls
{
    /// <summary>
    /// Lightweight Breadcrumb item model (UI-only).
    /// </summary>
    public sealed class BreadcrumbItem
    {
        public BreadcrumbItem(string text, ICommand command = null, bool isCurrent = false)
        {
            // A null text becomes an empty string, so Text is never null.
            Text = text ?? string.Empty;
            Command = command;
            IsCurrent = isCurrent;
        }

        public string Text { get; }
        public ICommand Command { get; }
        public bool IsCurrent { get; }
    }
}
