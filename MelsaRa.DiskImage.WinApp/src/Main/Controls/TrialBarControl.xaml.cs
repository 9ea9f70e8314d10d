/*
 * Shows the trial banner text: either the remaining days, set by callers through SetDaysLeft, or
 * the expired message, which replaces the text and hides the register button when the HasExpired
 * dependency property changes. A left mouse click on the control runs LaunchRegWizardCallback if
 * one has been assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using R = MelsaRa.DiskImage.Resources.Properties.Resources;

namespace MelsaRa.DiskImage.WinApp.UI.Main.Controls;

/// <summary>
/// Interaction logic for TrialBarControl.xaml
/// </summary>
public partial class TrialBarControl : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Defaults to false, and WPF calls the change callback only when the value actually changes,
    /// so a control that stays at false never shows the expired text.
    /// </summary>
    public static readonly DependencyProperty HasExpiredProperty = DependencyProperty.Register(nameof(HasExpired), typeof(bool), typeof(TrialBarControl), new PropertyMetadata(false, OnHasExpiredPropertyChanged));

    public bool HasExpired
    {
        get { return (bool)GetValue(HasExpiredProperty); }
        set { SetValue(HasExpiredProperty, value); }
    }

    /// <summary>
    /// The static callback required by PropertyMetadata passes the change on to the instance. The
    /// cast holds because the property is registered with this control as its owner.
    /// </summary>
    private static void OnHasExpiredPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((TrialBarControl)d).OnHasExpiredPropertyChanged(e);

    private void OnHasExpiredPropertyChanged(DependencyPropertyChangedEventArgs e) => SetTrialIsExpired();
    #endregion

    public Action LaunchRegWizardCallback; // opens the registration wizard

    public TrialBarControl()
    {
        InitializeComponent();
    }

    private void SetTrialIsExpired()
    {
        Notification.Text = string.Format(R.TrialBarControl_Notification_Expired);
        RegisterNow.Visibility = Visibility.Collapsed;
    }

    public void SetDaysLeft(int daysLeft)
    {
        // A value of 1 uses the singular resource. Any other value, such as 0 or 5, goes through
        // the plural format with the number filled in.
        Notification.Text = daysLeft == 1 ? R.TrialBarControl_Notification_1Day : string.Format(R.TrialBarControl_Notification_nDays, daysLeft);
    }

    private void TrialBarControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        LaunchRegWizardCallback?.Invoke();
    }
}
