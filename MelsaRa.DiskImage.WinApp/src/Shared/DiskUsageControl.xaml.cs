/*
 * A user control whose code-behind only calls InitializeComponent and registers three dependency
 * properties, Value, IsIndeterminate and IsVolume, for a parent or the markup to bind. How these
 * values are drawn is defined in the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Shared
{
    /// <summary>
    /// Interaction logic for DiskUsageControl.xaml
    /// </summary>
    public partial class DiskUsageControl : UserControl
    {
        /// <summary>
        /// The wrapper adds no logic, because WPF bindings read and write ValueProperty directly
        /// and skip this accessor.
        /// </summary>
        public long Value
        {
            get => (long)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Registered without metadata, so it defaults to 0, and the two bool properties default to
        /// false.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value),
            typeof(long),
            typeof(DiskUsageControl)
        );

        public bool IsIndeterminate
        {
            get => (bool)GetValue(IsIndeterminateProperty);
            set => SetValue(IsIndeterminateProperty, value);
        }

        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
            nameof(IsIndeterminate),
            typeof(bool),
            typeof(DiskUsageControl)
        );

        public bool IsVolume
        {
            get => (bool)GetValue(IsVolumeProperty);
            set => SetValue(IsVolumeProperty, value);
        }

        public static readonly DependencyProperty IsVolumeProperty = DependencyProperty.Register(
            nameof(IsVolume),
            typeof(bool),
            typeof(DiskUsageControl)
        );

        public DiskUsageControl()
        {
            InitializeComponent();
        }
    }
}
