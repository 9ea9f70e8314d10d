/*
 * Base for native file systems: it holds the tree handle, frees it once under the shared EALLock,
 * and rebuilds the native directory tree as FileTree nodes. ProcessChildren and ProcessSibling
 * call each other recursively, so recursion depth follows directory depth. Each native entry is
 * copied to managed memory, and its name read, before the entry is freed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public abstract class DiskImageFileSystem
    {
        public IntPtr fileSystem = IntPtr.Zero;
        public char driveLetter;
        /// <summary>
        /// Returned by ExtractFile overrides when no tree handle is open.
        /// </summary>
        protected const uint ErrorInvalidHandle = 6;

        protected DiskImageFileSystem()
        {
        }

        public abstract uint ExtractFile(long objectId, string destination);

        protected void FreeFileSystem()
        {
            // We atomically swap the field to IntPtr.Zero to prevent double-free.
            IntPtr toFree = Interlocked.Exchange(ref fileSystem, IntPtr.Zero);
            if (toFree != IntPtr.Zero)
            {
                lock (BaseInformation.EALLock) { DiskImageEAL.FreeEalPointer(toFree); }
            }
        }

        internal void ProcessSibling(long objectID, ref FileTree fileTree)
        {
            long objId = objectID;
            // Walks the sibling chain from objectID until the native call returns zero. Each
            // sibling's children are filled first, then the sibling is added to fileTree, the
            // shared parent.
            for (; ; )
            {
                IntPtr siblingPtr = DiskImageEAL.GetSibling(fileSystem, objId);
                if (siblingPtr == IntPtr.Zero)
                {
                    break;
                }
                DiskImageEAL.FILESYSTEM_ENTRY sibling = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(siblingPtr);

                string siblingName = Marshal.PtrToStringUni(new IntPtr(siblingPtr.ToInt64() + sibling.ulNameOffset),
                    sibling.usNameLength / 2);

                DiskImageEAL.FreeEntry(siblingPtr);

                FileTree tmp = new FileTree { Name = siblingName, Parent = fileTree, Entry = sibling };
                ProcessChildren(sibling.llObjectID, ref tmp);
                fileTree.Children.Add(tmp);
                objId = sibling.llObjectID;
            }
        }

        internal void ProcessChildren(long objectID, ref FileTree fileTree)
        {
            // The first child is added, then ProcessSibling attaches that child's siblings to the
            // same parent, and only then does recursion descend into the first child. The siblings
            // get their own children inside ProcessSibling.
            if (DiskImageEAL.HasChildren(fileSystem, objectID))
            {
                IntPtr firstChildPtr = DiskImageEAL.GetFirstChild(fileSystem, objectID);
                DiskImageEAL.FILESYSTEM_ENTRY child = Marshal.PtrToStructure<DiskImageEAL.FILESYSTEM_ENTRY>(firstChildPtr);
                string childName = Marshal.PtrToStringUni(new IntPtr(firstChildPtr.ToInt64() + child.ulNameOffset), child.usNameLength / 2);
                DiskImageEAL.FreeEntry(firstChildPtr);

                FileTree tmp = new FileTree { Name = childName, Parent = fileTree, Entry = child };
                fileTree.Children.Add(tmp);
                ProcessSibling(child.llObjectID, ref fileTree);
                ProcessChildren(child.llObjectID, ref tmp);
            }
        }

        public bool ExtractFiles(IEnumerable<long> objectIds, string destination)
        {
            // Starting at zero makes an empty sequence succeed; the loop stops at the first
            // nonzero status.
            uint ret = 0;
            foreach (var objId in objectIds)
            {
                ret = ExtractFile(objId, destination);
                if (ret != 0)
                {
                    break;
                }
            }
            return ret == 0;
        }
    }
}
