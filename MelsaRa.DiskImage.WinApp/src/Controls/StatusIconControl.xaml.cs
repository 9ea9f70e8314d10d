/*
 * Registers one StatusEnum dependency property, Status, that the control's XAML can bind to;
 * beyond that the code-behind only loads the component.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Logic.Status;

namespace MelsaRa.DiskImage.WinApp.UI.Controls;

public partial class StatusIconControl : UserControl
{
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(StatusEnum), typeof(StatusIconControl));
    public StatusEnum Status
    {
        get => (StatusEnum)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public StatusIconControl()
    {
        InitializeComponent();
    }
}
