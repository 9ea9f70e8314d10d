/*
 * Turns the current drive and partition selection into display state for a selection step: counts,
 * total size, a summary line, a helper line, a status and whether the user can continue. Update
 * gets the counts by walking a DiskImagePartitionCollection. UpdateForTargetAssignments takes
 * counts that the caller has already worked out for target assignments. Both feed the same private
 * text selectors. These branch on source versus target role, then on workflow mode, then on the
 * drive and partition counts, to pick and format a localized resource string. All results sit in
 * properties with private setters, so they hold whatever the most recent update call set.
 */
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.Converter;


namespace MelsaRa.DiskImage.Shared.ViewModel;

using MelsaRa.DiskImage.Resources.Properties;

public class DrivePartitionSelectionSummary
{
    /// <summary>
    /// Size text used when Converter.ConvertBytes yields null, in both update methods, so the
    /// summary still shows a size.
    /// </summary>
    private const string FallbackSizeText = "0 B";

    public string SummaryText { get; private set; } = string.Empty;
    public string HelperText { get; private set; } = string.Empty;
    /// <summary>
    /// Set to Info when nothing is selected and to Success otherwise; no other value is assigned in
    /// this class.
    /// </summary>
    public DrivePartitionSelectionStatus Status { get; private set; }

    public bool HasSelection { get; private set; }

    /// <summary>
    /// Set together with HasSelection by both update methods, so after any update it is true
    /// exactly when HasSelection is true.
    /// </summary>
    public bool CanContinue { get; private set; }

    /// <summary>
    /// From Update, the number of selected whole drives; from UpdateForTargetAssignments, whatever
    /// count the caller passes in.
    /// </summary>
    public int SelectedDriveCount { get; private set; }

    /// <summary>
    /// From Update, only selected partitions whose parent disk is missing or not selected, so a
    /// partition under a selected drive is not counted a second time.
    /// </summary>
    public int SelectedPartitionCount { get; private set; }

    public ulong TotalSelectedSize { get; private set; }

    /// <summary>
    /// Counts every selected hidden-region partition, including ones under a selected drive, unlike
    /// SelectedPartitionCount. Only Update sets it.
    /// </summary>
    public int HiddenSelectedCount { get; private set; }

    /// <summary>
    /// Recomputes the state from the live collection; selectionMode chooses target wording only for
    /// Target, and workflowMode chooses the Backup, Restore or Clone variant.
    /// </summary>
    public void Update(DiskImagePartitionCollection partitionList, DrivePartitionSelectionMode selectionMode, DrivePartitionWorkflowMode workflowMode)
    {
        // The collection's own AnySelected flag, not the counts from the loop below, decides
        // whether the no-selection branch is taken.
        HasSelection = partitionList.AnySelected;

        int driveCount = 0;
        int partitionCount = 0;
        int hiddenCount = 0;
        foreach (DiskImagePartition partition in partitionList)
        {
            // Comparing with true treats any value other than true as not selected.
            if (partition.Selected == true)
            {
                if (partition.IsDrive)
                {
                    driveCount++;
                }
                else
                {
                    var parentDisk = partition.ParentDisk;
                    // Example: a disk and two of its partitions all selected gives driveCount 1
                    // and partitionCount 0, while a selected partition whose disk is unselected
                    // adds 1 to partitionCount.
                    if (parentDisk == null || parentDisk.Selected != true)
                    {
                        partitionCount++;
                    }

                    // This check sits outside the parent test, so hidden partitions under a
                    // selected drive still raise hiddenCount.
                    if (partition.IsRegionHidden)
                    {
                        hiddenCount++;
                    }
                }
            }
        }

        SelectedDriveCount = driveCount;
        SelectedPartitionCount = partitionCount;
        HiddenSelectedCount = hiddenCount;
        // The total comes from the collection rather than from this loop, so it follows that
        // collection's own rule for which selections add to the size.
        TotalSelectedSize = partitionList.TotalSizeOfSelectedPartitions;

        string totalSizeText = Converter.ConvertBytes(TotalSelectedSize, 2, true) ?? FallbackSizeText;

        if (!HasSelection)
        {
            SummaryText = GetNoSelectionSummary(selectionMode, workflowMode);
            HelperText = GetNoSelectionHelperText(selectionMode, workflowMode);
            Status = DrivePartitionSelectionStatus.Info;
            CanContinue = false;
            return;
        }

        // Any mode other than Target gets source wording.
        if (selectionMode == DrivePartitionSelectionMode.Target)
        {
            SummaryText = GetTargetSelectionSummaryText(driveCount, partitionCount, totalSizeText, workflowMode);
            HelperText = GetTargetSelectionHelperText(workflowMode);
        }
        else
        {
            SummaryText = GetSourceSelectionSummaryText(driveCount, partitionCount, totalSizeText, workflowMode);
            HelperText = GetSourceSelectionHelperText(workflowMode);
        }

        // The hidden-partition message replaces the workflow helper text rather than adding to it;
        // with 3 hidden partitions the resource is formatted with 3 as argument {0}.
        if (hiddenCount > 0)
        {
            HelperText = string.Format(Resources.SelectionSummary_HiddenPartitionsIncluded, hiddenCount);
        }

        Status = DrivePartitionSelectionStatus.Success;
        CanContinue = true;
    }

    /// <summary>
    /// Target-side variant for callers that have already counted assigned targets. It always uses
    /// target wording and does not set HiddenSelectedCount.
    /// </summary>
    public void UpdateForTargetAssignments(int targetDriveCount, int targetPartitionCount, ulong totalSize, DrivePartitionWorkflowMode workflowMode)
    {
        SelectedDriveCount = targetDriveCount;
        SelectedPartitionCount = targetPartitionCount;
        TotalSelectedSize = totalSize;
        // Here the selection flag comes from the counts. For example, 0 drives and 2 partitions
        // gives true, and 0 and 0 gives false even when totalSize is nonzero.
        HasSelection = (targetDriveCount + targetPartitionCount) > 0;

        if (!HasSelection)
        {
            SummaryText = GetNoSelectionSummary(DrivePartitionSelectionMode.Target, workflowMode);
            HelperText = GetNoSelectionHelperText(DrivePartitionSelectionMode.Target, workflowMode);
            Status = DrivePartitionSelectionStatus.Info;
            CanContinue = false;
            return;
        }

        // Unlike Update, the size is formatted only after the no-selection branch has returned.
        string totalSizeText = Converter.ConvertBytes(totalSize, 2, true) ?? FallbackSizeText;
        SummaryText = GetTargetSelectionSummaryText(targetDriveCount, targetPartitionCount, totalSizeText, workflowMode);
        HelperText = GetTargetSelectionHelperText(workflowMode);
        Status = DrivePartitionSelectionStatus.Success;
        CanContinue = true;
    }

    /// <summary>
    /// In target mode Backup has no text of its own and falls through the default arm to the
    /// Restore wording.
    /// </summary>
    private static string GetNoSelectionSummary(DrivePartitionSelectionMode selectionMode, DrivePartitionWorkflowMode workflowMode)
    {
        if (selectionMode == DrivePartitionSelectionMode.Target)
        {
            return workflowMode switch
            {
                DrivePartitionWorkflowMode.Restore => Resources.SelectionSummary_Target_Restore_NoSelection,
                DrivePartitionWorkflowMode.Clone => Resources.SelectionSummary_Target_Clone_NoSelection,
                _ => Resources.SelectionSummary_Target_Restore_NoSelection
            };
        }

        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Backup => Resources.SelectionSummary_NoSelectionSummary,
            DrivePartitionWorkflowMode.Restore => Resources.SelectionSummary_Source_Restore_NoSelection,
            DrivePartitionWorkflowMode.Clone => Resources.SelectionSummary_Source_Clone_NoSelection,
            _ => Resources.SelectionSummary_NoSelectionSummary
        };
    }

    private static string GetNoSelectionHelperText(DrivePartitionSelectionMode selectionMode, DrivePartitionWorkflowMode workflowMode)
    {
        // Target mode uses one helper text for every workflow.
        if (selectionMode == DrivePartitionSelectionMode.Target)
        {
            return Resources.SelectionSummary_Target_NoSelectionHelperText;
        }

        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Backup => Resources.SelectionSummary_NoSelectionHelperText,
            DrivePartitionWorkflowMode.Restore => Resources.SelectionSummary_Source_Restore_NoSelectionHelperText,
            DrivePartitionWorkflowMode.Clone => Resources.SelectionSummary_Source_Clone_NoSelectionHelperText,
            _ => Resources.SelectionSummary_NoSelectionHelperText
        };
    }

    private static string GetSourceSelectionHelperText(DrivePartitionWorkflowMode workflowMode)
    {
        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Backup => Resources.SelectionSummary_SelectionHelperText,
            DrivePartitionWorkflowMode.Restore => Resources.SelectionSummary_Source_Restore_SelectionHelperText,
            DrivePartitionWorkflowMode.Clone => Resources.SelectionSummary_Source_Clone_SelectionHelperText,
            _ => Resources.SelectionSummary_SelectionHelperText
        };
    }

    /// <summary>
    /// Backup and any unlisted workflow fall back to the Restore target helper text.
    /// </summary>
    private static string GetTargetSelectionHelperText(DrivePartitionWorkflowMode workflowMode)
    {
        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Restore => Resources.SelectionSummary_Target_Restore_SelectionHelperText,
            DrivePartitionWorkflowMode.Clone => Resources.SelectionSummary_Target_Clone_SelectionHelperText,
            _ => Resources.SelectionSummary_Target_Restore_SelectionHelperText
        };
    }

    /// <summary>
    /// Unlisted workflow values get the Backup source summary.
    /// </summary>
    private static string GetSourceSelectionSummaryText(int driveCount, int partitionCount, string sizeText, DrivePartitionWorkflowMode workflowMode)
    {
        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Backup => GetBackupSourceSummary(driveCount, partitionCount, sizeText),
            DrivePartitionWorkflowMode.Restore => GetRestoreSourceSummary(driveCount, partitionCount, sizeText),
            DrivePartitionWorkflowMode.Clone => GetCloneSourceSummary(driveCount, partitionCount, sizeText),
            _ => GetBackupSourceSummary(driveCount, partitionCount, sizeText)
        };
    }

    /// <summary>
    /// Backup and unlisted workflows get the Restore target summary.
    /// </summary>
    private static string GetTargetSelectionSummaryText(int driveCount, int partitionCount, string sizeText, DrivePartitionWorkflowMode workflowMode)
    {
        return workflowMode switch
        {
            DrivePartitionWorkflowMode.Restore => GetRestoreTargetSummary(driveCount, partitionCount, sizeText),
            DrivePartitionWorkflowMode.Clone => GetCloneTargetSummary(driveCount, partitionCount, sizeText),
            _ => GetRestoreTargetSummary(driveCount, partitionCount, sizeText)
        };
    }

    /// <summary>
    /// All five summary builders branch the same way. When both counts are positive, one of four
    /// mixed strings is used. Otherwise drives only, otherwise partitions only. Singular strings
    /// get just sizeText as {0}. Plural strings get the count or counts first and the size last, so
    /// resource placeholders must follow that order.
    /// </summary>
    private static string GetBackupSourceSummary(int driveCount, int partitionCount, string sizeText)
    {
        if (driveCount > 0 && partitionCount > 0)
        {
            // Example: driveCount 2 and partitionCount 1 skips this and the next test and uses the
            // multiple-drives-one-partition string with {0}=2 and {1}=size.
            if (driveCount == 1 && partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_OneDriveOnePartitionSelectedSummary, sizeText);
            }

            if (driveCount == 1)
            {
                return string.Format(Resources.SelectionSummary_OneDriveMultiplePartitionsSelectedSummary, partitionCount, sizeText);
            }

            if (partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_MultipleDrivesOnePartitionSelectedSummary, driveCount, sizeText);
            }

            // Arguments are {0} drive count, {1} partition count, {2} size.
            return string.Format(Resources.SelectionSummary_MultipleDrivesMultiplePartitionsSelectedSummary, driveCount, partitionCount, sizeText);
        }

        if (driveCount > 0)
        {
            return driveCount == 1
                ? string.Format(Resources.SelectionSummary_OneDriveSelectedSummary, sizeText)
                : string.Format(Resources.SelectionSummary_MultipleDrivesSelectedSummary, driveCount, sizeText);
        }

        // Reached whenever driveCount is 0; a partitionCount of 0 also lands here and gets the
        // plural string formatted with 0.
        return partitionCount == 1
            ? string.Format(Resources.SelectionSummary_OnePartitionSelectedSummary, sizeText)
            : string.Format(Resources.SelectionSummary_MultiplePartitionsSelectedSummary, partitionCount, sizeText);
    }

    /// <summary>
    /// Same branching as GetBackupSourceSummary, using the Restore source resources.
    /// </summary>
    private static string GetRestoreSourceSummary(int driveCount, int partitionCount, string sizeText)
    {
        if (driveCount > 0 && partitionCount > 0)
        {
            if (driveCount == 1 && partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Restore_OneDriveOnePartition, sizeText);
            }

            if (driveCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Restore_OneDriveMultiplePartitions, partitionCount, sizeText);
            }

            if (partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Restore_MultipleDrivesOnePartition, driveCount, sizeText);
            }

            return string.Format(Resources.SelectionSummary_Source_Restore_MultipleDrivesMultiplePartitions, driveCount, partitionCount, sizeText);
        }

        if (driveCount > 0)
        {
            return driveCount == 1
                ? string.Format(Resources.SelectionSummary_Source_Restore_OneDrive, sizeText)
                : string.Format(Resources.SelectionSummary_Source_Restore_MultipleDrives, driveCount, sizeText);
        }

        return partitionCount == 1
            ? string.Format(Resources.SelectionSummary_Source_Restore_OnePartition, sizeText)
            : string.Format(Resources.SelectionSummary_Source_Restore_MultiplePartitions, partitionCount, sizeText);
    }

    /// <summary>
    /// Same branching as GetBackupSourceSummary, using the Clone source resources.
    /// </summary>
    private static string GetCloneSourceSummary(int driveCount, int partitionCount, string sizeText)
    {
        if (driveCount > 0 && partitionCount > 0)
        {
            if (driveCount == 1 && partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Clone_OneDriveOnePartition, sizeText);
            }

            if (driveCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Clone_OneDriveMultiplePartitions, partitionCount, sizeText);
            }

            if (partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Source_Clone_MultipleDrivesOnePartition, driveCount, sizeText);
            }

            return string.Format(Resources.SelectionSummary_Source_Clone_MultipleDrivesMultiplePartitions, driveCount, partitionCount, sizeText);
        }

        if (driveCount > 0)
        {
            return driveCount == 1
                ? string.Format(Resources.SelectionSummary_Source_Clone_OneDrive, sizeText)
                : string.Format(Resources.SelectionSummary_Source_Clone_MultipleDrives, driveCount, sizeText);
        }

        return partitionCount == 1
            ? string.Format(Resources.SelectionSummary_Source_Clone_OnePartition, sizeText)
            : string.Format(Resources.SelectionSummary_Source_Clone_MultiplePartitions, partitionCount, sizeText);
    }

    /// <summary>
    /// Same branching as GetBackupSourceSummary, using the Restore target resources.
    /// </summary>
    private static string GetRestoreTargetSummary(int driveCount, int partitionCount, string sizeText)
    {
        if (driveCount > 0 && partitionCount > 0)
        {
            if (driveCount == 1 && partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Restore_OneDriveOnePartition, sizeText);
            }

            if (driveCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Restore_OneDriveMultiplePartitions, partitionCount, sizeText);
            }

            if (partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Restore_MultipleDrivesOnePartition, driveCount, sizeText);
            }

            return string.Format(Resources.SelectionSummary_Target_Restore_MultipleDrivesMultiplePartitions, driveCount, partitionCount, sizeText);
        }

        if (driveCount > 0)
        {
            return driveCount == 1
                ? string.Format(Resources.SelectionSummary_Target_Restore_OneDrive, sizeText)
                : string.Format(Resources.SelectionSummary_Target_Restore_MultipleDrives, driveCount, sizeText);
        }

        return partitionCount == 1
            ? string.Format(Resources.SelectionSummary_Target_Restore_OnePartition, sizeText)
            : string.Format(Resources.SelectionSummary_Target_Restore_MultiplePartitions, partitionCount, sizeText);
    }

    /// <summary>
    /// Same branching as GetBackupSourceSummary, using the Clone target resources.
    /// </summary>
    private static string GetCloneTargetSummary(int driveCount, int partitionCount, string sizeText)
    {
        if (driveCount > 0 && partitionCount > 0)
        {
            if (driveCount == 1 && partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Clone_OneDriveOnePartition, sizeText);
            }

            if (driveCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Clone_OneDriveMultiplePartitions, partitionCount, sizeText);
            }

            if (partitionCount == 1)
            {
                return string.Format(Resources.SelectionSummary_Target_Clone_MultipleDrivesOnePartition, driveCount, sizeText);
            }

            return string.Format(Resources.SelectionSummary_Target_Clone_MultipleDrivesMultiplePartitions, driveCount, partitionCount, sizeText);
        }

        if (driveCount > 0)
        {
            return driveCount == 1
                ? string.Format(Resources.SelectionSummary_Target_Clone_OneDrive, sizeText)
                : string.Format(Resources.SelectionSummary_Target_Clone_MultipleDrives, driveCount, sizeText);
        }

        return partitionCount == 1
            ? string.Format(Resources.SelectionSummary_Target_Clone_OnePartition, sizeText)
            : string.Format(Resources.SelectionSummary_Target_Clone_MultiplePartitions, partitionCount, sizeText);
    }
}
