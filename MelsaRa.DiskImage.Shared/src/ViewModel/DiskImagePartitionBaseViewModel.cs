/*
 * Defines the state every partition row shares: enable, suitability and target-list fields that
 * raise change notifications, plus abstract selection and target members that subclasses
 * implement. A row learns which collection its targets come from through InitTargetList. That
 * method stores the collection and then rebuilds the list through the subclass's ResetTargetList
 * and ResetTarget. Every row uses the same static not-assigned placeholder item.
 */
using System.Collections.ObjectModel;

using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel
{
    public abstract class DiskImagePartitionBaseViewModel : ObservableObject
    {
        private bool _Enabled = true;
        private bool _IsSuitableTarget = true;
        private string _SuitabilityText;
        
        public ObservableCollection<TargetItem> TargetList { get; set; }

        public bool Enabled 
        {
            get
            {
                return _Enabled;
            }
            set
            {
                // The setter raises the notification even when the value is unchanged, and the two
                // setters below do the same.
                _Enabled = value;
                RaisePropertyChanged(nameof(Enabled));
            }
        }

        public string SuitabilityText
        {
            get { return _SuitabilityText; }
            set
            {
                _SuitabilityText = value;
                RaisePropertyChanged(nameof(SuitabilityText));
            }
        }

        public bool IsSuitableTarget
        {
            get { return _IsSuitableTarget; }
            set
            {
                _IsSuitableTarget = value;
                RaisePropertyChanged(nameof(IsSuitableTarget));
            }
        }

        /// <summary>
        /// One instance serves every row, so the placeholder in any target list is the same object.
        /// </summary>
        public static TargetItem NotAssignedTargetItem = new TargetItem()
        {
            IsNotAssignedTargetItem = true
        };

        protected DiskImagePartitionBaseCollectionViewModel DiskImagePartitionCollectionVM;

        public void InitTargetList(DiskImagePartitionBaseCollectionViewModel diskImagePartitionCollectionVM)
        {
            // This is stored first because ResetTargetList reads this field to build the list.
            DiskImagePartitionCollectionVM = diskImagePartitionCollectionVM;

            ResetTargetList();
        }

        public abstract UniqueID UniqueID { get; }

        public abstract bool? Selected { get; set; }

        public abstract bool IsDrive { get; }

        public abstract bool IsRegionHidden { get; }

        public abstract void UpdateProperties();
        public abstract TargetItem SelectedTargetItem { get; set; } 

        public abstract bool IsParentAsTargetSelected { get; }
        
        public abstract void ResetTarget();
        public abstract void ResetTargetList();


    }
}
