/*
 * Models a backup image's file system as a tree of nodes for a restore view, with tri-state
 * selection. Each node wraps an AbstractObject and a Parent, and builds its child list the first
 * time Children is read. Setting IsSelected pushes the value down through ApplySelection.
 * UpdateSelectionFromChildren then recomputes the stored flags up the parent chain, and every
 * ancestor raises a change notice. Recursive properties gather selected or all file objects, and
 * the counts and sizes are derived from them.
 */
using MelsaRa.Shared.FileSystem;
using MelsaRa.Shared.Lib.DiskControls.RestoreFiles;
using MelsaRa.Shared.Lib.UI.MVVM;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;

namespace MelsaRa.DiskImage.Shared.Logic.FileObjects
{
    public class BackupFileObject : ObservableObject, IRestoreFileNode
    {
        #region Fields and relations

        private BackupFileObjectCollection _Children;
        /// <summary>
        /// Stored selection flag, where null means partly selected. For a folder or root with
        /// children, the IsSelected getter may report a different value.
        /// </summary>
        private bool? _IsSelected = false;
        public bool IsSpecialParentFolder { get; set; } = false;
        public bool IsRoot { get => Parent == null; }
        public bool IsVolume { get => (AbstractObject?.IsVolume ?? false); }
        public bool IsFolder { get => (AbstractObject?.IsFolder ?? false) || (AbstractObject?.IsVolume ?? false); }
        public bool IsFile { get => (AbstractObject?.IsFile ?? false); }
        /// <summary>
        /// Gives ".." for the special parent entry and the volume label for volumes, otherwise the
        /// object name. It is empty when there is no object.
        /// </summary>
        public string Name => IsSpecialParentFolder ? @".." : !IsVolume ? AbstractObject?.Name ?? string.Empty : ((AbstractVolume)AbstractObject)?.VolumeLabel ?? string.Empty;
        public long Length => IsFile ? ((AbstractObject as AbstractFile)?.Size ?? 0) : 0;
        /// <summary>
        /// Prefers LastWriteTime and falls back to CreationTime. It is null when the wrapped object
        /// is not an AbstractFile.
        /// </summary>
        public DateTime? CreationTime => (AbstractObject as AbstractFile)?.LastWriteTime ?? (AbstractObject as AbstractFile)?.CreationTime;
        /// <summary>
        /// Built recursively from the root down. For example, a parent with Path "Vol" and a child
        /// named "docs" gives "Vol\docs" on Windows.
        /// </summary>
        public string Path => Parent == null ? Name : System.IO.Path.Combine(Parent.Path, Name);
        public string FullPath => Path;

        [XmlIgnore]
        public bool? IsSelected
        {
            get
            {
                // For a folder or root with children, the result is true if its own flag is true,
                // null if any descendant is selected, and false otherwise. Reading Children here
                // can trigger a folder listing. Files and empty folders return the stored flag.
                return (IsFolderOrRoot && (Children?.Count ?? 0) > 0)
                    ? (_IsSelected == true || AreAllChildrenSelected)
                        ? true
                        : AtLeastOneChildSelected
                            ? null
                            : false
                    : _IsSelected;
            }
            set
            {
                // The order matters: descendants are set first, then the stored flags above are
                // recomputed, and only then do ancestors notify, so bound views read settled
                // values.
                ApplySelection(value);
                Parent?.UpdateSelectionFromChildren();

                for (BackupFileObject ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
                    ancestor.RaisePropertyChanged(nameof(IsSelected));
            }
        }

        private void ApplySelection(bool? value)
        {
            // Volumes and the root count as folders. Any other node only sets its own flag.
            // Reading Children loads unopened folders so their files receive the value too.
            if (IsFolderOrRoot && Children != null && Children.Count > 0)
            {
                // Iterates over a snapshot, so the collection is not enumerated while it is being
                // read.
                foreach (BackupFileObject child in Children.ToArray())
                {
                    child.ApplySelection(value);
                }
            }

            _IsSelected = value; // ← Только после всех дочерних!
            RaisePropertyChanged(nameof(IsSelected));
        }

        private void UpdateSelectionFromChildren()
        {
            // Walks toward the root. It stops at a node with no loaded children, or as soon as a
            // node's state does not change.
            for (BackupFileObject current = this; current is not null; current = current.Parent)
            {
                // Нет дочерних → не меняем состояние
                if (current._Children is not { Count: > 0 })
                    return;

                bool hasSelected = false;
                bool hasUnselected = false;

                foreach (BackupFileObject child in current._Children)
                {
                    // A null child counts as both selected and unselected, so partial state always
                    // propagates upward.
                    if (child._IsSelected != false)
                        hasSelected = true;
                    if (child._IsSelected != true)
                        hasUnselected = true;

                    if (hasSelected && hasUnselected)
                        break;
                }

                // All children true gives true, all false gives false, and any mix or null gives
                // null. For example, children [true, false] make the parent null.
                bool? newState = hasSelected && hasUnselected ? null : hasSelected;

                // Если состояние не изменилось — дальше вверх не идём
                if (current._IsSelected == newState)
                    return;

                // Only the field is written here, with no notification; the IsSelected setter
                // raises the notices for every ancestor afterwards.
                current._IsSelected = newState;
            }
        }

        public bool AreAllVolumesFullySelected
        {
            get
            {
                // Reading Children may load the root's list first.
                if (Children is not { Count: > 0 })
                    return false;

                // Все дочерние элементы (тома) корня должны быть выбраны
                return Children.All(v => v.IsSelected == true);
            }
        }

        public bool AreAllChildrenSelected => false;

        public bool AtLeastOneChildSelected
        {
            get
            {
                // Reads the field rather than Children, so folders that have never been listed
                // count as having nothing selected.
                if (_Children == null || _Children.Count == 0)
                    return false;

                foreach (BackupFileObject child in _Children)
                {
                    if (child._IsSelected == true)
                        return true;

                    // Folders and volumes recurse, so a selected file deep in the tree makes every
                    // ancestor report true.
                    if ((child.IsFolder || child.IsVolume) && (child._IsSelected != false || child.AtLeastOneChildSelected))
                        return true;
                }
                return false;
            }
        }

        public List<BackupFileObject> AllSelectedChildren
        {
            get
            {
                List<BackupFileObject> all = [];

                if (Children is not null)
                {
                    foreach (BackupFileObject child in Children)
                    {
                        // Partly selected folders are included along with their selected
                        // descendants. Files are included only when fully selected.
                        if ((child.IsFolder || child.IsVolume) && child.IsSelected != false)
                        {
                            all.Add(child);
                            all.AddRange(child.AllSelectedChildren);
                        }
                        else if (child.IsFile && child.IsSelected == true)
                        {
                            all.Add(child);
                        }
                    }
                }

                return all;
            }
        }

        public List<AbstractObject> AllSelectedChildrenAbstractObjects
        {
            get
            {
                List<AbstractObject> all = new List<AbstractObject>();

                if (Children != null)
                {
                    foreach (BackupFileObject child in Children)
                    {
                        if ((child.IsFolder || child.IsVolume) && child.IsSelected != false)
                        {
                            // Folders contribute only the files beneath them, never their own
                            // object.
                            all.AddRange(child.AllSelectedChildrenAbstractObjects);
                        }
                        else if (child.IsFile && child.IsSelected == true && child.AbstractObject != null)
                        {
                            all.Add(child.AbstractObject);
                        }
                    }
                }

                return all;
            }
        }

        public List<AbstractObject> AllChildrenAbstractObjects
        {
            get
            {
                List<AbstractObject> all = new List<AbstractObject>();

                if (Children != null)
                {
                    foreach (BackupFileObject child in Children)
                    {
                        if (child.IsFolder || child.IsVolume)
                        {
                            // Reads Children on every folder, which lists the entire subtree.
                            all.AddRange(child.AllChildrenAbstractObjects);
                        }
                        else if (child.IsFile && child.AbstractObject != null)
                        {
                            all.Add(child.AbstractObject);
                        }
                    }
                }

                return all;
            }
        }

        bool IsFolderOrRoot => IsFolder || IsRoot;
        public long ChildrenCount => Children?.Count ?? 0;
        public BackupFileObject GetFirstVolumeInChildren => Children?.FirstOrDefault(p => p.IsVolume);
        /// <summary>
        /// Each of these rebuilds the full AllSelectedChildren list on every read.
        /// </summary>
        public long ChildrenFoldersCountEnabled => AllSelectedChildren.Count(p => p.IsFolder);
        public long ChildrenFilesCountEnabled => AllSelectedChildren.Count(p => p.IsFile);
        public long ChildrenFilesLengthEnabled => AllSelectedChildren.Where(p => p.IsFile).Sum(p => p.Length);
        public long ChildrenFilesLength => Children?.Where(p => p.IsFile).Sum(p => p.Length) ?? 0;
        /// <summary>
        /// Nulls are ignored by Max. The result is null when there are no children or none has a
        /// time.
        /// </summary>
        public DateTime? ChildrenMaxCreationTime => Children?.Max(p => p.CreationTime);
        public AbstractObject AbstractObject { get; set; }
        public BackupFileObject Parent { get; set; }
        /// <summary>
        /// True once a list exists, even an empty one. Reading Children sets it for folders whose
        /// listing was read.
        /// </summary>
        public bool HasChildren => _Children != null;

        public BackupFileObjectCollection Children
        {
            get
            {
                if (!HasChildren)
                    InitChildren();

                return _Children;
            }
        }

        #endregion Fields and relations

        #region Construction

        public BackupFileObject() { }
        public BackupFileObject(AbstractObject abstractObject, BackupFileObject parent) => Init(abstractObject, parent);

        private void Init(AbstractObject abstractObject, BackupFileObject parent)
        {
            Parent = parent;
            AbstractObject = abstractObject;
        }

        /// <summary>
        /// The list is assigned before the search. A failed search drops what was found, so the
        /// folder has no list and the next read searches again.
        /// </summary>
        private void InitChildren()
        {
            // Volumes count as folders here. Files never get a list, so their Children stays null.
            if (IsFolder && !HasChildren)
            {
                try
                {
                    _Children = [];
                    _Children.FindFiles(this);
                }
                catch { _Children = null; }
            }
        }

        /// <summary>
        /// Gives the node a list without searching, so later reads of Children do not call
        /// FindFiles.
        /// </summary>
        public void CreateEmptyChildren()
        {
            _Children = [];
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reading Children may load the folder first. When Children is null, the insert is skipped
        /// silently.
        /// </summary>
        public void InsertChild(int index, BackupFileObject fileObject)
        {
            if (Children != null)
            {
                Children.Insert(index, fileObject);

                RaisePropertiesChangedChild();
            }
        }

        /// <summary>
        /// Tells bindings that the child list and the values derived from it have changed.
        /// </summary>
        private void RaisePropertiesChangedChild()
        {
            RaisePropertyChanged("Children");
            RaisePropertyChanged("HasChildren");
            RaisePropertyChanged("ChildrenCount");
        }

        /// <summary>
        /// The interface members expose the same lazily loaded list and the same recursive
        /// selection result.
        /// </summary>
        IEnumerable<IRestoreFileNode> IRestoreFileNode.Children => Children;

        IReadOnlyList<IRestoreFileNode> IRestoreFileNode.AllSelectedChildren => AllSelectedChildren;
        #endregion
    }

    [SuppressMessage("Style", "IDE0305:Simplify collection initialization", Justification = "<Pending>")]
    public class BackupFileObjectCollection : System.Collections.ObjectModel.ObservableCollection<BackupFileObject>
    {
        public BackupFileObjectCollection() { }
        public BackupFileObjectCollection(IEnumerable<BackupFileObject> collection) : base(collection) { }

        /// <summary>
        /// Fills the list by repeated Find calls, wrapping each result as a child whose Parent is
        /// the searched folder. Any exception from the search propagates, and InitChildren then
        /// drops the list.
        /// </summary>
        public void FindFiles(BackupFileObject folder)
        {
            using (AbstractFiles abstractFiles = new AbstractFiles(folder.AbstractObject, false, false))
            {
                AbstractFile abstractFile;
                // Find returns null once the listing is exhausted, which ends the loop. The
                // searcher is then disposed by the using block.
                while ((abstractFile = abstractFiles.Find()) != null)
                {
                    BackupFileObject backupFileObject = new BackupFileObject(abstractFile, folder);
                    Add(backupFileObject);
                }
            }
        }
    }
}
