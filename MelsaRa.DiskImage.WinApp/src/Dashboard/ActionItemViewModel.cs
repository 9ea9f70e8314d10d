/*
 * Holds the text, icon and command for one dashboard action item. The constructor rejects a null
 * for any of the four values, so bindings never see a missing value.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaRa.DiskImage.WinApp.UI.Dashboard;

public sealed class ActionItemViewModel(string title, string description, ImageSource icon, ICommand command)
{
    /// <summary>
    /// Each property throws ArgumentNullException at construction and never later, because all four
    /// are get-only.
    /// </summary>
    public string Title { get; } = title ?? throw new ArgumentNullException(nameof(title));
    public string Description { get; } = description ?? throw new ArgumentNullException(nameof(description));
    public ImageSource Icon { get; } = icon ?? throw new ArgumentNullException(nameof(icon));
    public ICommand Command { get; } = command ?? throw new ArgumentNullException(nameof(command));
}
