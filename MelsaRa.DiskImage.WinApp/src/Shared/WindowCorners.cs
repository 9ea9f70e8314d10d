using System;
using System.Windows;

namespace MelsaRa.DiskImage.WinApp.UI.Shared;

/// <summary>
/// Corners of cards that follow the corners of the window: rounded from Windows 11 (build 22000) on,
/// square before.
/// </summary>
public static class WindowCorners
{
    public static CornerRadius VisibleRadius { get; } =
        new CornerRadius(Environment.OSVersion.Version.Build >= 22000 ? 8 : 0);
}
