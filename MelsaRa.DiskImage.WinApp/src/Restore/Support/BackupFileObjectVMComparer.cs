/*
 * Orders file and folder rows for a sortable listing. The special parent-folder entry is always
 * placed first. Folders are then placed ahead of files, and same-type rows are ordered by the
 * chosen column. A descending sort negates everything after the parent-folder check, so in that
 * direction files come before folders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using MelsaRa.DiskImage.Shared.Logic.FileObjects;

namespace MelsaRa.DiskImage.WinApp.UI.Restore.Support
{
    public class BackupFileObjectVMComparer : IComparer<BackupFileObjectViewModel>
    {
        private string SortColumn { get; set; }
        private ListSortDirection Direction { get; set; }

        public BackupFileObjectVMComparer(ListSortDirection direction, string sortColumn)
        {
            this.Direction = direction;
            this.SortColumn = sortColumn;
        }

        public int Compare(BackupFileObjectViewModel a, BackupFileObjectViewModel b)
        {
            // Null rows are rejected outright instead of being placed at either end.
            if (a == null) { throw new ArgumentNullException("a"); };
            if (b == null) { throw new ArgumentNullException("b"); };

            // parent folder should always come first
            if (a.IsSpecialParentFolder && !b.IsSpecialParentFolder)                { return -1; }
            if (!a.IsSpecialParentFolder && b.IsSpecialParentFolder)                { return 1; }
            // Two parent-folder entries count as equal.
            if (a.IsSpecialParentFolder && b.IsSpecialParentFolder)                 { return 0; }

            int result = 0;
            // folders come first
            if (a.IsFile && b.IsFolder)                                             { result = 1; }
            else if (a.IsFolder && b.IsFile)                                        { result = -1; }
            else 
            {
                // Any column name not listed, including null, falls back to FullPath. That
                // comparison is case-sensitive and uses the invariant culture.
                switch (this.SortColumn)
                {
                    case "IsEnabled":           
                        // A null IsSelected counts as unselected; in ascending order, selected
                        // rows sort after unselected ones.
                        result = (a.IsSelected == true) == (b.IsSelected == true) ? 0 :
                                       (a.IsSelected == true ? 1 : -1);
                        break;
                    case "ChildrenLength":      
                        // Returns only -1, 0 or 1, found by direct comparison rather than by
                        // subtracting the lengths.
                        result = (a.ChildrenLength == b.ChildrenLength) ? 0 :
                                       (a.ChildrenLength > b.ChildrenLength ? 1 : -1);
                        break;
                    case "ChildrenCount":       
                        result = (a.ChildrenCount == b.ChildrenCount) ? 0 :
                                       (a.ChildrenCount > b.ChildrenCount ? 1 : -1);
                        break;
                    case "CreationTime":        
                        result = (a.CreationTime == b.CreationTime) ? 0 : 
                                        (a.CreationTime > b.CreationTime ? 1 : -1); 
                        break;    
                    default:                    
                        result = String.Compare(a.FullPath, b.FullPath, false, CultureInfo.InvariantCulture); 
                        break;
                }
            }

            // Example: a folder against a file gives -1; sorted descending this becomes 1, putting
            // the file first.
            if (this.Direction == ListSortDirection.Ascending)                      { return result; };
            return result * -1;
        }
    }
}
