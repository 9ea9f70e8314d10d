/*
 * Hosts whichever clone or migrate view the caller passes in, replacing any view shown before.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskImage.WinApp.UI.Clone;

public partial class CloneMigrateTabControl : UserControl
{
    public CloneMigrateTabControl()
    {
        InitializeComponent();
    }

    public void SetContent(UserControl content)
    {
        CloneContentHost.Content = content;
    }
}
