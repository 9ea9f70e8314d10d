using System.Xml.Serialization;
using MelsaRa.Shared.Lib.UI;

namespace MelsaRa.DiskImage.Shared.Logic.Backup;

/// <summary>Collection with custom serialisation for selected system file objects</summary>
[Serializable]
public class SelectedFileObjectCollection : List<SelectedFileObject>
{
    /// <summary>Does a collection contain the specified file identifier</summary>
    /// <param name="idToSearchFor">File id to search for</param>
    /// <returns>True/False</returns>
    public bool Contains(UniqueID idToSearchFor)
    {
        foreach (SelectedFileObject id in this)
        {
            // Relies on SelectedFileObject's Equals against a UniqueID, not reference identity.
            if (id.Equals(idToSearchFor))
            {
                return true;
            }
        }

        // Not Found
        return false;
    }

    /// <summary>Is this collection of selected file a perfect match to the collection specified</summary>
    public bool IsMatch(SelectedFileObjectCollection selectedFileObjects)
    {
        // Get not matching source file ids
        List<SelectedFileObject> firstCollectionNotMatch = this.Except(selectedFileObjects).ToList();
        // Except works on distinct items, so duplicates and order are ignored; two lists differing
        // only in repeats still match.
        List<SelectedFileObject> secondCollectionNotMatch = selectedFileObjects.Except(this).ToList();
        return !firstCollectionNotMatch.Any() && !secondCollectionNotMatch.Any();
    }
}

/// <summary>Represents partitions, categories and folders that the user may switch on or off to backup or restore</summary>
[Serializable]
public class SelectedPartition : UniqueID
{
    public SelectedPartition()
    {

    }

    public SelectedPartition(UniqueID id) : base(id)
    {

    }

    /// <summary>
    /// First segment of the split id; empty when the id has no parts.
    /// </summary>
    public string SourcePath => this.SplittedID?[0] ?? string.Empty;

    /// <summary>Identity of the disk this selection was made on - empty when it was not known</summary>
    public string? DiskGuid { get; set; }

    /// <summary>Skip serializing empty strings</summary>
    public bool ShouldSerializeDiskGuid() => !string.IsNullOrEmpty(DiskGuid);

    /// <summary>What the disk is identified by - 0 when it was not known</summary>
    public ulong DiskSignature { get; set; }

    /// <summary>Skip serializing 0</summary>
    public bool ShouldSerializeDiskSignature() => DiskSignature != 0UL;

    /// <summary>What the source path was when the selection was made</summary>
    public SourceKind Kind { get; set; }

    /// <summary>Skip serializing Unknown</summary>
    public bool ShouldSerializeKind() => Kind != SourceKind.Unknown;

    /// <summary>Offset of the partition the region was in</summary>
    public ulong? PartitionOffset { get; set; }

    /// <summary>Skip serializing empty values</summary>
    public bool ShouldSerializePartitionOffset() => PartitionOffset.HasValue;

    public ulong? PartitionSize { get; set; }

    /// <summary>Skip serializing empty values</summary>
    public bool ShouldSerializePartitionSize() => PartitionSize.HasValue;

    /// <summary>Whether the disk this selection was made on is known</summary>
    [XmlIgnore]
    public bool HasDiskIdentity => Kind != SourceKind.Unknown && (!string.IsNullOrEmpty(DiskGuid) || DiskSignature != 0UL);

    /// <summary>What a source path turns out to be, once it has been asked about</summary>
    public enum SourceKind
    {
        /// <summary>
        /// Default value, so a selection stored before Kind existed reads back as Unknown and is
        /// not serialised.
        /// </summary>
        Unknown,
        Disk,
        Volume,
        Region,
    }
}

/// <summary>Represents OSs, categories and folders that the user may switch on or off to backup or restore</summary>
[Serializable]
public class SelectedFileObject : UniqueID
{
    public SelectedFileObject()
    {

    }

    public SelectedFileObject(UniqueID id) : base(id)
    {

    }

    /// <summary>
    /// Second segment of the split id, unlike SelectedPartition which takes the first.
    /// </summary>
    public string SourcePath => this.SplittedID?[1] ?? string.Empty;
}
