/*
 * Describes the current long-running action for status display as a ProgressEnum value plus an
 * optional overall progress number. Text turns the pair into a localized label by picking one
 * resource string per action. Once progress is above zero, it wraps that string in the taskbar
 * tooltip template together with the progress value.
 */
using MelsaRa.DiskImage.Resources.Properties;
using System;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    public class ActionStatus
    {
        public ProgressEnum Status { get; set; }
        public UInt64 GlobalProgress { get; set; }

        public bool IsShowStats
        {
            // ShowStats is also the value the first constructor uses when none is given, so a
            // default-built status reports true here.
            get { return Status == ProgressEnum.ShowStats; }
        }

        public String Text
        {
            get
            {
                // This stays null for any status without a case below, such as ShowStats, so
                // callers can receive null when progress is zero.
                String result = null;
                switch (Status)
                {
                    case ProgressEnum.CreateImage:
                        result = Resources.Properties.Resources.StatusBarControl_CreateImage;
                        break;
                    case ProgressEnum.ValidateImage:
                        result = Resources.Properties.Resources.StatusBarControl_ValidateImage;
                        break;
                    case ProgressEnum.RestoreImage:
                        result = Resources.Properties.Resources.StatusBarControl_RestoreImage;
                        break;
                    case ProgressEnum.CreateBackup:
                        result = Resources.Properties.Resources.StatusBarControl_CreateBackup;
                        break;
                    case ProgressEnum.ValidateBackup:
                        result = Resources.Properties.Resources.StatusBarControl_ValidateBackup;
                        break;
                    case ProgressEnum.RestoreBackup:
                        result = Resources.Properties.Resources.StatusBarControl_RestoreBackup;
                        break;
                    case ProgressEnum.Clone:
                        result = Resources.Properties.Resources.StatusBarControl_Clone;
                        break;
                    case ProgressEnum.ImportBackup:
                        result = Resources.Properties.Resources.StatusBarControl_ImportBackup;
                        break;
                    case ProgressEnum.DeleteBackup:
                        result = Resources.Properties.Resources.StatusBarControl_DeleteBackup;
                        break;
                    case ProgressEnum.DeleteReport:
                        result = Resources.Properties.Resources.StatusBarControl_DeleteReport;
                        break;
                    default:
                        break;
                }
                // Zero means there is no progress to show, so the bare label is returned. For
                // example, CreateImage with 42 fills the template with the create-image text and
                // 42. A null label is still passed into the template here.
                if (GlobalProgress > 0)
                {
                    return String.Format(
                        MelsaRa.DiskImage.Resources.Properties.Resources.TaskbarIcon_Tooltip_Template,
                        result,
                        GlobalProgress);
                }
                return result;
            }
        }

        public ActionStatus(ProgressEnum status = ProgressEnum.ShowStats)
        {
            Status = status;
        }

        public ActionStatus(ProgressEnum status, int progress)
        {
            Status = status;
            // Only this constructor sets progress. The other constructor leaves GlobalProgress at
            // 0, so its Text is the bare label.
            GlobalProgress = (UInt64)progress;
        }
    }
}
