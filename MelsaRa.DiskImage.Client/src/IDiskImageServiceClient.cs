using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Contracts.Protocol;

namespace MelsaRa.DiskImage.Client;

/// <summary>The commands of the disk image service; <see cref="DiskImageServiceClient"/> sends them over the pipe.</summary>
public interface IDiskImageServiceClient : IAsyncDisposable
{
    Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default);
    Task<ServiceHealthDto> GetServiceHealthAsync(CancellationToken cancellationToken = default);
    Task<ServiceCapabilitiesDto> GetCapabilitiesAsync(CancellationToken cancellationToken = default);
    Task<ServiceCompatibilityResult> CheckCompatibilityAsync(CancellationToken cancellationToken = default);

    Task<JobDto> StartBackupAsync(StartBackupRequestDto request, CancellationToken cancellationToken = default);
    Task<JobDto> StartRestoreAsync(StartRestoreRequestDto request, CancellationToken cancellationToken = default);
    Task<JobDto> ValidateImageAsync(ValidateImageRequestDto request, CancellationToken cancellationToken = default);
    Task<MountInfoDto> MountImageAsync(MountImageRequestDto request, CancellationToken cancellationToken = default);
    Task UnmountImageAsync(string mountId, bool force = false, CancellationToken cancellationToken = default);
    Task<JobDto> StartCloneAsync(StartCloneRequestDto request, CancellationToken cancellationToken = default);
    Task<JobDto> ConvertToVirtualDiskAsync(ConvertToVirtualDiskRequestDto request, CancellationToken cancellationToken = default);

    Task<JobDto?> GetJobAsync(string jobId, CancellationToken cancellationToken = default);
    Task<JobListDto> GetJobsAsync(CancellationToken cancellationToken = default);
    Task<JobListDto> GetActiveJobsAsync(CancellationToken cancellationToken = default);
    Task<JobLogsDto> GetJobLogsAsync(string jobId, CancellationToken cancellationToken = default);
    Task<JobDto> CancelJobAsync(string jobId, CancellationToken cancellationToken = default);
    Task SetVerifyAfterBackupAsync(string jobId, bool verifyAfterBackup, CancellationToken cancellationToken = default);
    Task AcknowledgeJobAsync(string jobId, CancellationToken cancellationToken = default);

    Task<JobDto> StartTransferAsync(StartTransferRequestDto request, CancellationToken cancellationToken = default);
    Task<TransferStatusDto> GetTransferStatusAsync(string jobId, CancellationToken cancellationToken = default);
    Task<JobDto?> RetryTransferAsync(string jobId, CancellationToken cancellationToken = default);
    Task<JobDto?> RetrySecondCopyAsync(string backupJobId, CancellationToken cancellationToken = default);

    Task<BackupDefinitionDto> CreateScheduleAsync(CreateScheduleRequestDto request, CancellationToken cancellationToken = default);
    Task<BackupDefinitionDto> UpdateScheduleAsync(UpdateScheduleRequestDto request, CancellationToken cancellationToken = default);
    Task DeleteScheduleAsync(string scheduleId, CancellationToken cancellationToken = default);
    Task DeleteScheduleAsync(string scheduleId, bool cancelActiveRuns, CancellationToken cancellationToken = default);
    Task<BackupDefinitionDto?> GetScheduleAsync(string scheduleId, CancellationToken cancellationToken = default);
    Task<BackupDefinitionListDto> GetSchedulesAsync(CancellationToken cancellationToken = default);
    Task<BackupDefinitionDto> EnableScheduleAsync(string scheduleId, CancellationToken cancellationToken = default);
    Task<BackupDefinitionDto> DisableScheduleAsync(string scheduleId, CancellationToken cancellationToken = default);
    Task<JobDto?> RunScheduleAsync(string scheduleId, CancellationToken cancellationToken = default);
    Task<JobDto?> RunScheduleAsync(string scheduleId, bool forceFull, CancellationToken cancellationToken = default);
    Task<JobDto?> RunScheduleAsync(string scheduleId, bool forceFull, bool driveArrival, CancellationToken cancellationToken = default);

    Task SyncCredentialsAsync(SyncCredentialsRequestDto request, CancellationToken cancellationToken = default);
    Task DeleteRemoteCredentialAsync(DeleteRemoteCredentialRequestDto request, CancellationToken cancellationToken = default);
    Task MirrorSecondCopyRemovalsAsync(MirrorSecondCopyRemovalsRequestDto request, CancellationToken cancellationToken = default);
    Task<EmailNotificationSettingsDto> SetEmailNotificationSettingsAsync(EmailNotificationSettingsDto request, CancellationToken cancellationToken = default);
    Task<EmailNotificationSettingsDto> GetEmailNotificationSettingsAsync(CancellationToken cancellationToken = default);
    Task<SendTestEmailResponseDto> SendTestEmailAsync(CancellationToken cancellationToken = default);
    Task<ConnectNetworkShareResponseDto> ConnectNetworkShareAsync(ConnectNetworkShareRequestDto request, CancellationToken cancellationToken = default);
    Task<ServiceResponse> SendAsync(ServiceRequest request, CancellationToken cancellationToken = default);
}
