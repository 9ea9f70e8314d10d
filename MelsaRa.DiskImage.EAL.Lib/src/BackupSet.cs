/*
 * Wraps a native backup set together with three native string lists for criteria, included objects
 * and excluded objects. The Add methods only append to those lists; nothing reaches the set until
 * Build copies all three into it and returns the set handle, so every Add must come before Build.
 * IsValidBackupCriteria checks a path locally first and hands plain paths to native validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class BackupSet : DiskImageObjectBase
    {
        internal IntPtr backupSetCriteriaList = IntPtr.Zero;
        internal IntPtr backupSetIncludedObjects = IntPtr.Zero;
        internal IntPtr backupSetExcludedObjects = IntPtr.Zero;

        internal BackupSet(IntPtr backupSet)
        {
            diskImageObject = backupSet;
            backupSetCriteriaList = DiskImageEAL.CreateStringList();
            backupSetIncludedObjects = DiskImageEAL.CreateStringList();
            backupSetExcludedObjects = DiskImageEAL.CreateStringList();
        }

        public static BackupSet CreateBackupSet(string name)
        {
            return new BackupSet(DiskImageEAL.CreateBackupSet(name));
        }

        public void AddBackupSetCriteria(string sourceFileOrFolder)
        {
            DiskImageEAL.AddStringToList(sourceFileOrFolder, backupSetCriteriaList);
        }

        public bool IsValidBackupCriteria(string sourceFileOrFolder)
        {
            // Any of these characters rejects the path, and so does more than one colon: "C:\data"
            // passes, while "C:\a:b" fails. A null argument makes Where throw.
            char[] _invalidChars = ['|', '<', '>', '"', '/'];
            char[] _onceValid = [':'];

            if (sourceFileOrFolder.Where(c => _invalidChars.Contains(c)).Any())
            {
                return false;
            }

            if (sourceFileOrFolder.Where(c => _onceValid.Contains(c)).Count() > 1)
            {
                return false;
            }

            // A path containing a double backslash gets local UNC checks instead of native
            // validation. The pattern allows a double backslash only at the very start and not as
            // three in a row, so "\\server\share" passes while "C:\a\\b" fails.
            if (sourceFileOrFolder.Contains(@"\\"))
            {
                return Regex.IsMatch(sourceFileOrFolder, @"^(?!\\\\\\)(?:\\\\(?!$))?(?!.*\\\\).*$") && IsValidUncPath(sourceFileOrFolder);
            }
            return DiskImageEAL.IsValidBackupCriteria(DiskImageEAL.storageInterface, sourceFileOrFolder);
        }

        public static bool IsValidUncPath(string path)
        {
            // Blank input, and any text Uri cannot parse, both count as not UNC.
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                var uri = new Uri(path);
                return uri.IsUnc;  // Uri class does provide an IsUnc property.
            }
            catch (UriFormatException)
            {
                return false;
            }
        }

        internal IntPtr Build()
        {
            // Lists are applied in the order criteria, excluded, included, and the same set handle
            // is returned.
            DiskImageEAL.AddCriteriaToBackupSet(diskImageObject, backupSetCriteriaList);
            DiskImageEAL.SetBackupSetExcludedObjects(diskImageObject, backupSetExcludedObjects);
            DiskImageEAL.SetBackupSetIncludedObjects(diskImageObject, backupSetIncludedObjects);
            return diskImageObject;
        }

        public void AddIncludedObjects(List<string> includedObjects)
        {
            foreach (string includedObject in includedObjects)
            {
                DiskImageEAL.AddStringToList(includedObject, backupSetIncludedObjects);
            }
        }

        public void AddExcludedObjects(List<string> excludedObjects)
        {
            foreach (string excludedObject in excludedObjects)
            {
                AddExcludedObject(excludedObject);
            }
        }

        public void AddExcludedObject(string excludedObject)
        {
            DiskImageEAL.AddStringToList(excludedObject, backupSetExcludedObjects);
        }
    }
}
