/*
 * Wraps the shell's SHFileOperation to delete, recycle, copy and move files, and opens a file in
 * its associated application through the shell. Send and deleteFile pack the paths into the
 * double-null-terminated string SHFileOperation expects, and the public methods pick the operation
 * type and flags. True means the shell call was made; the int SHFileOperation returns is not read,
 * and false comes from an empty list or a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MelsaRa.Shared.FileSystem.Support
{
  public class ShellFileOperation
  {
    /// <summary>
    /// Typed ushort because fFlags is a 16-bit WORD field in the native structure.
    /// </summary>
    [Flags]
    public enum FileOperationFlags : ushort
    {
      FOF_SILENT = 0x0004,
      FOF_NOCONFIRMATION = 0x0010,
      FOF_ALLOWUNDO = 0x0040,
      FOF_SIMPLEPROGRESS = 0x0100,
      FOF_NOERRORUI = 0x0400,
      FOF_WANTNUKEWARNING = 0x4000,
      FOF_MULTIDESTFILES = 0x0001,
      FOF_CONFIRMMOUSE = 0x0002,
      FOF_RENAMEONCOLLISION = 0x0008,
      FOF_WANTMAPPINGHANDLE = 0x0020,
      FOF_FILESONLY = 0x0080,
      FOF_NOCONFIRMMKDIR = 0x0200,
      FOF_NOCOPYSECURITYATTRIBS = 0x0800
    }

    public enum FileOperationType : uint
    {
      FO_MOVE = 0x0001,
      FO_COPY = 0x0002,
      FO_DELETE = 0x0003,
      FO_RENAME = 0x0004
    }

    /// <summary>
    /// Field order and sizes mirror the native SHFILEOPSTRUCT; pFrom and pTo hold lists of strings,
    /// each ending in a null, with one more null closing the list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct SHFILEOPSTRUCT
    {
      public IntPtr hwnd;
      [MarshalAs(UnmanagedType.U4)]
      public FileOperationType wFunc;
      public string pFrom;
      public string pTo;
      public FileOperationFlags fFlags;
      [MarshalAs(UnmanagedType.Bool)]
      public bool fAnyOperationsAborted;
      public IntPtr hNameMappings;
      public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

    private static bool Send(FileOperationType type, FileOperationFlags flags, List<string> paths, string targetPath = null)
    {
      try
      {
        if (paths == null || paths.Count == 0)
        {
          return false;
        }

        // For paths "a" and "b" the loop builds "a\0b\0", and the extra "\0" below makes
        // "a\0b\0\0", the list terminator the shell looks for.
        string fromPathsAsNullTerminatedString = "";
        foreach (string filePath in paths)
        {
          fromPathsAsNullTerminatedString = string.Concat(fromPathsAsNullTerminatedString, filePath, "\0");
        }

        fromPathsAsNullTerminatedString += "\0";
        SHFILEOPSTRUCT fileop = new()
        {
          wFunc = type,
          pFrom = fromPathsAsNullTerminatedString,
          fFlags = flags
        };

        if (targetPath != null)
        {
          // One target path; its "\0" together with the terminator added by string marshaling
          // gives the double null that ends the list.
          fileop.pTo = targetPath + "\0";
        }

        SHFileOperation(ref fileop);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public static bool MoveToRecycleBin(string path)
    {
      List<string> paths = [path];

      return MoveToRecycleBin(paths);
    }

    public static bool MoveToRecycleBin(List<string> paths)
    {
      // FOF_ALLOWUNDO sends items to the Recycle Bin, and FOF_WANTNUKEWARNING warns when an item
      // would be deleted permanently instead.
      return Send (FileOperationType.FO_DELETE, FileOperationFlags.FOF_ALLOWUNDO | FileOperationFlags.FOF_WANTNUKEWARNING, paths);
    }

    public static bool DeletePermanently(List<string> paths)
    {
      // Without FOF_ALLOWUNDO the deletion bypasses the Recycle Bin, and FOF_NOCONFIRMATION skips
      // the confirmation prompt.
      return Send (FileOperationType.FO_DELETE, FileOperationFlags.FOF_NOCONFIRMATION, paths);
    }

    public static bool Copy(List<string> paths, string targetPath)
    {
      // FOF_RENAMEONCOLLISION gives a copy a new name when the target already holds one with the
      // same name.
      return Send (FileOperationType.FO_COPY, FileOperationFlags.FOF_RENAMEONCOLLISION, paths, targetPath);
    }

    public static bool Move (List<string> paths, string targetPath)
    {
      return Send (FileOperationType.FO_MOVE, FileOperationFlags.FOF_RENAMEONCOLLISION, paths, targetPath);
    }

    /// <summary>
    /// The single-path form of Send, terminated directly with "\0\0".
    /// </summary>
    private static bool deleteFile (string path, FileOperationFlags flags)
    {
      try
      {
        SHFILEOPSTRUCT fileop = new()
        {
          wFunc = FileOperationType.FO_DELETE,
          pFrom = path + "\0\0",
          fFlags = flags
        };

        SHFileOperation (ref fileop);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public static bool DeleteCompletelySilent (string path)
    {
      // Suppresses the progress dialog, the confirmation prompt and error messages, so a failure
      // passes unseen.
      return deleteFile (path, FileOperationFlags.FOF_SILENT | FileOperationFlags.FOF_NOCONFIRMATION | FileOperationFlags.FOF_NOERRORUI);
    }

    public static bool OpenFile(string path)
    {
      try
      {
        bool exists = File.Exists (path);

        // A path of 260 or more characters may fail the plain check, so it is retried with the
        // extended-length prefix on its full path; the process is still started with the path as
        // given.
        if (!exists && path.Length >= 260 && !path.StartsWith(@"\\?\"))
        {
          exists = File.Exists (@"\\?\" + Path.GetFullPath (path));
        }

        if (exists)
        {
          // UseShellExecute lets the shell pick the application associated with the file type.
          Process.Start (new ProcessStartInfo
          {
            FileName = path,
            UseShellExecute = true,
            Verb = "open"
          });

          return true;
        }
      }
      catch (Exception)
      {
        return false;
      }

      return false;
    }

  }
}
