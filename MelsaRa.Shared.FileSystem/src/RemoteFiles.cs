using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;

//
// Reads the children of a remote anchor on demand -- a remote connection at the root of
// the remote tree, or a remote folder beneath it -- and hands them out one at a time.
// 
public sealed class RemoteFiles : IDisposable
{
  private readonly AbstractObject Parent;
  private readonly CancellationToken CancellationToken;
  private Stack<RemoteFile> RemoteFileList;

  public Exception Error { get; private set; }

  public RemoteFiles(AbstractObject parent, CancellationToken cancellationToken = default)
  {
    Parent = parent;
    CancellationToken = cancellationToken;
  }

  public static bool IsRemoteAnchor(AbstractObject anchor)
  {
    return anchor != null && anchor.IsRemote && (anchor.IsRemoteConnection || anchor.IsFolder);
  }

  public RemoteFile Find()
  {
    // The folder is read once, on the first call; every later call only pops from the stored list.
    RemoteFileList ??= new Stack<RemoteFile>(ReadFolder());
    // Returns null once every entry has been handed out, and also after a failed read, where Error
    // holds the cause.
    return RemoteFileList.Count > 0 ? RemoteFileList.Pop() : null;
  }

  private List<RemoteFile> ReadFolder()
  {
    if (!IsRemoteAnchor(Parent) || !RemoteConnection.TryGetLocation(Parent, out RemoteConnection connection, out string relativePath))
    {
      return [];
    }

    try
    {
      // Files and folders alike, listed once for the whole expansion.
      List<FileStoreEntry> entries = connection.Use(store => store.Enumerate(relativePath, false, CancellationToken).ToList());

      var remoteFiles = new List<RemoteFile>(entries.Count);
      foreach (FileStoreEntry entry in entries)
      {
        // An entry whose path ends in a separator has no name of its own and stays out
        // of the list.
        if (RemoteFile.NameOf(entry.RelativePath).Length > 0)
        {
          remoteFiles.Add(new RemoteFile(Parent, entry));
        }
      }

      // Reversing before the list is pushed onto the stack makes Pop return entries in their
      // listed order.
      remoteFiles.Reverse();
      return remoteFiles;
    }
    catch (Exception ex) when (IsReadError(ex))
    {
      // The failure is recorded and the folder reads as empty instead of the error propagating.
      Error = ex;
      return [];
    }
  }

  //
  // The one object a full remote path points at, or null when it names nothing there,
  // looked up with exact-object reads rather than by listing the folder the object
  // would be in.
  // 
  public static RemoteFile FindOneFile(string fullPath, AbstractObject parent, CancellationToken cancellationToken = default)
  {
    RemoteConnection connection = parent.RemoteRoot;
    // An empty relative path names the root itself, which is not a file.
    if (connection == null || !connection.TryGetRelativePath(fullPath, out string relativePath) || relativePath.Length == 0)
    {
      return null;
    }

    try
    {
      FileStoreEntry entry = connection.Use(store =>
      {
        FileStoreEntry found = store.GetEntry(relativePath, cancellationToken);

        // A prefix with nothing stored at its own key is still a folder once it has
        // anything underneath.
        if (found == null && store.DirectoryExists(relativePath, cancellationToken))
        {
          found = new FileStoreEntry(relativePath, true, 0, DateTime.MinValue);
        }

        return found;
      });

      return entry == null ? null : new RemoteFile(parent, entry);
    }
    catch (Exception exception) when (IsReadError(exception))
    {
      // A failed read is treated the same as a path that names nothing.
      return null;
    }
  }

  //
  // The failures a remote read may end in; any other exception is passed on.
  // 
  private static bool IsReadError(Exception ex)
  {
    // Cancellation is counted among these, so a cancelled read also ends in an empty result
    // instead of throwing.
    return ex is FileStoreException or IOException or HttpRequestException or UnauthorizedAccessException or OperationCanceledException or TimeoutException;
  }

  public void Dispose()
  {
    RemoteFileList = null;
    GC.SuppressFinalize(this);
  }
}
