/*
 * Wraps one kind of user operation, fixed at construction, and answers questions about it. The
 * single-kind checks compare the stored value, while the grouped checks IsBackup, IsRestore and
 * IsValidate each combine two of them. ToString gives the matching localized report phase name.
 * Nothing changes the kind after the constructor runs, so every answer stays the same for the
 * object's lifetime.
 */
using MelsaRa.DiskImage.Resources.Properties;

namespace MelsaRa.DiskImage.Shared.Logic.Status
{
    public class Operation
    {
        public enum OperationEnum
        {
            ImageBackup,
            ImageRestore,
            FileBackup,
            FileRestore,
            CloneDisk,
            ValidateImage,
            ValidateBackup,
            DeleteBackup
        }

        /// <summary>
        /// Set only by the constructor and exposed read-only through OperationKind.
        /// </summary>
        private OperationEnum _Operation;

        public OperationEnum OperationKind
        {
            get { return _Operation; }
        }

        public bool IsBackup
        {
            // True for either backup kind; ValidateBackup and DeleteBackup are not counted here.
            get { return IsFileBackup | IsImageBackup; }
        }

        public bool IsFileBackup
        {
            get { return _Operation == OperationEnum.FileBackup; }
        }

        public bool IsImageBackup
        {
            get { return _Operation == OperationEnum.ImageBackup; }
        }

        public bool IsRestore
        {
            get { return IsFileRestore | IsImageRestore; }
        }

        public bool IsFileRestore
        {
            get { return _Operation == OperationEnum.FileRestore; }
        }

        public bool IsImageRestore
        {
            get { return _Operation == OperationEnum.ImageRestore; }
        }

        public bool IsCloneDisk
        {
            get { return _Operation == OperationEnum.CloneDisk; }
        }

        public bool IsValidate
        {
            // Covers both ValidateImage and ValidateBackup, so a backup validation is IsValidate
            // but not IsBackup.
            get { return IsValidateImage | IsValidateBackup; }
        }

        public bool IsValidateImage
        {
            get { return _Operation == OperationEnum.ValidateImage; }
        }

        public bool IsValidateBackup
        {
            get { return _Operation == OperationEnum.ValidateBackup; }
        }

        public bool IsDeleteBackup
        {
            get { return _Operation == OperationEnum.DeleteBackup; }
        }

        public Operation(OperationEnum operation)
        {
            _Operation = operation;
        }

        public override string ToString()
        {
            // Each of the eight enum members has its own report text: CloneDisk maps to the clone
            // phase, and the two validation kinds map to separate phase names.
            switch (_Operation)
            {
                case OperationEnum.ImageBackup:
                    return Properties.Report.Phase_ImageBackup;

                case OperationEnum.ImageRestore:
                    return Properties.Report.Phase_ImageRestore;

                case OperationEnum.FileBackup:
                    return Properties.Report.Phase_FileBackup;

                case OperationEnum.FileRestore:
                    return Properties.Report.Phase_FileRestore;

                case OperationEnum.CloneDisk:
                    return Properties.Report.Phase_Clone;

                case OperationEnum.ValidateImage:
                    return Properties.Report.Phase_ImageValidation;

                case OperationEnum.ValidateBackup:
                    return Properties.Report.Phase_BackupValidation;

                case OperationEnum.DeleteBackup:
                    return Properties.Report.Phase_DeleteBackup;

                default:
                    // Reached only for a value outside the named members, such as an integer cast
                    // to OperationEnum; object.ToString then returns the type's full name.
                    return base.ToString();
            }
        }
    }
}
