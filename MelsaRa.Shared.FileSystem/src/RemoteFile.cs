/*
 * Turns one FileStoreEntry from a remote listing into a file or folder node, copying its time,
 * size and archive fields and deriving whether the object is archived or restored.
 */
using System;
using System.IO;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;

//
// One S3 object or file under a remote share, shaped like AbstractFile so it can be
// displayed and worked with by the same code that handles local files.
// 
public sealed class RemoteFile : AbstractFile
{
  public string ETag { get; }
  public string StorageClass { get; }
  public string ArchiveStatus { get; }
  public bool? RestoreInProgress { get; }
  public DateTime? RestoredUntilUtc { get; }

  /// <summary>
  /// A null RestoreInProgress means unknown and never counts as restored; a finished restore counts
  /// only until RestoredUntilUtc passes.
  /// </summary>
  public bool IsRestored => RestoreInProgress == false && RestoredUntilUtc is { } until && until > DateTime.UtcNow;

  /// <summary>
  /// Folders are never archived, and a current restore hides an archival storage class.
  /// </summary>
  public bool IsArchived => !IsFolder && StorageClasses.IsArchival(StorageClass, ArchiveStatus) && !IsRestored;

  public bool HasLastWriteTime => LastWriteTime != DateTime.MinValue;

  public RemoteFile(AbstractObject parent, FileStoreEntry entry) : base(entry.IsDirectory ? AbstractObjectType.Folder : AbstractObjectType.File, parent)
  {
    AbstractType = AbstractType.Remote;
    Name = SharedNames.Share(NameOf(entry.RelativePath));
    // SpecifyKind only labels the value as UTC, without shifting it; MinValue is kept as the
    // marker for an unknown time.
    LastWriteTime = entry.LastWriteTimeUtc == DateTime.MinValue ? DateTime.MinValue : DateTime.SpecifyKind(entry.LastWriteTimeUtc, DateTimeKind.Utc);
    CreationTime = DateTime.MinValue;
    FileAttributes = entry.IsDirectory ? FileAttributes.Directory : FileAttributes.Normal;
    Size = entry.Length;
    // The entry carries no allocation size, so SizeOnDisk repeats Length.
    SizeOnDisk = entry.Length;

    ETag = entry.ETag;
    StorageClass = entry.StorageClass;
    ArchiveStatus = entry.ArchiveStatus;
    RestoreInProgress = entry.RestoreInProgress;
    RestoredUntilUtc = entry.RestoredUntilUtc;
  }

  /// <summary>
  /// Everything after the last backslash: "a\b\c.txt" gives "c.txt", a path with none comes back
  /// whole, and "a\b\" gives an empty name.
  /// </summary>
  internal static string NameOf(string relativePath)
  {
    int separator = relativePath.LastIndexOf('\\');
    return separator < 0 ? relativePath : relativePath[(separator + 1)..];
  }
}
