/*
 * Shows the source-to-target partition collection it is given as the wizard's summary step. Finish
 * is always visible and Next is always enabled, so the checks before a clone starts take place in
 * the wizard's MoveNext.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskImage.Shared.Base;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.ViewModel;
using MelsaRa.DiskImage.WinApp.UI.Shared;

namespace MelsaRa.DiskImage.WinApp.UI.Clone;

public partial class SummaryCloneControl : BaseControl
{
    public SummaryCloneControl()
    {
        InitializeComponent();
    }

    private void UpdateButtons()
    {
        UpdateButtonsCallback?.Invoke();
    }

    public void Update(DiskImagePartitionCollectionViewModel sourceToTargetList)
    {
        // A null collection leaves the previously shown content in place.
        if (sourceToTargetList != null)
        {
            DiskImagePartitionControl.Init(sourceToTargetList, false);
        }
    }

    public override bool IsFinishVisible()
    {
        return true;
    }

    public override bool IsNextEnabled()
    {
        return true;
    }

    private void ChangeBackupSettings_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BackupStrategy_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }
}
