using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Opens a checksummed store at a remote destination (UNC share or rclone). A factory so
/// tests can supply a fake without resolving real UNC paths or running rclone.
/// </summary>
public interface IRemoteStoreFactory
{
    /// <summary>
    /// Returns a checksummed store for the given remote destination; tests replace this with a
    /// fake.
    /// </summary>
    IChecksummedFileStore Open(RemoteDestinationDto remote);
}
