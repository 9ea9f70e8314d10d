/*
 * Exposes a Percentage value, default 0, for the bar's markup to bind to; nothing here clamps it
 * to a range.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class DriveUsageBar : UserControl
{
    public static readonly DependencyProperty PercentageProperty =
        DependencyProperty.Register(nameof(Percentage), typeof(double), typeof(DriveUsageBar), new PropertyMetadata(0d));

    public double Percentage
    {
        get => (double)GetValue(PercentageProperty);
        set => SetValue(PercentageProperty, value);
    }

    public DriveUsageBar()
    {
        InitializeComponent();
    }
}
