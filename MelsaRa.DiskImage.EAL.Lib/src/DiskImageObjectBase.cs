/*
 * Base class carrying the native handle that each wrapper passes to native calls.
 */
using System;

namespace MelsaRa.DiskImage.EAL.Lib
{
    public class DiskImageObjectBase
    {
        internal IntPtr diskImageObject = IntPtr.Zero;
    }
}
