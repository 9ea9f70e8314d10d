/*
 * Raises CreateBackupRequested or SkipRequested with empty arguments from the matching button
 * click; the control keeps no state, and a click with no handler attached does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Onboarding;

/// <summary>
/// オンボーディング用のコントロール。
/// 「バックアップを作成する」と「スキップ」の要求をイベントで通知する。
/// </summary>
public partial class OnboardingControl : UserControl
{
    public event EventHandler CreateBackupRequested;
    public event EventHandler SkipRequested;

    public OnboardingControl()
    {
        InitializeComponent();
    }

    private void CreateBackupButton_Click(object sender, RoutedEventArgs e)
    {
        CreateBackupRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SkipButton_Click(object sender, RoutedEventArgs e)
    {
        SkipRequested?.Invoke(this, EventArgs.Empty);
    }
}
