/*
 * Validates an image or file backup through the imaging engine on a thread-pool thread. Execute
 * checks that the engine is ready, checks the path with SecurityValidator and connects any share.
 * It then runs the engine's validate through an EalCallbackRouter, forwarding throttled progress
 * to the job manager. An EalRunException counts as an invalid image and is returned as a result
 * carrying its message; any other exception reaches the caller.
 */
using System.Security;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.EngineAdapter;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;

namespace MelsaRa.DiskImage.Service.Jobs;

/// <summary>
/// Checks an image or file backup through the engine. An image the engine finds damaged gives an
/// invalid result with the engine's reason; a run that cannot start throws.
/// </summary>
public sealed class RealValidateExecutor : IValidateExecutor
{
    private static readonly TimeSpan ProgressThrottle = TimeSpan.FromMilliseconds(500);

    private readonly EalHost _ealHost;
    private readonly IJobManager _jobManager;
    private readonly SecurityValidator _securityValidator;
    private readonly ServiceCredentialManager _credentialManager;
    private readonly ILogger<RealValidateExecutor> _logger;

    public RealValidateExecutor(EalHost ealHost, IJobManager jobManager, SecurityValidator securityValidator,
        ServiceCredentialManager credentialManager, ILogger<RealValidateExecutor> logger)
    {
        _ealHost = ealHost;
        _jobManager = jobManager;
        _securityValidator = securityValidator;
        _credentialManager = credentialManager;
        _logger = logger;
    }

    public Task<ValidationResultDto> ExecuteAsync(string jobId, ValidateImageRequestDto request, CancellationToken cancellationToken)
        => Task.Run(() => Execute(jobId, request, cancellationToken), CancellationToken.None);

    private ValidationResultDto Execute(string jobId, ValidateImageRequestDto request, CancellationToken cancellationToken)
    {
        // Checked first, so an unavailable engine fails the job as an error instead of producing
        // an invalid-image result.
        if (!_ealHost.IsReady)
            throw new InvalidOperationException("The imaging engine is not available.");

        string path = _securityValidator.ValidateDestinationPath(request.ImagePath, out SecurityValidator.DestinationKind kind)
            ?? throw new InvalidOperationException($"The image path '{request.ImagePath}' is not valid for the background service.");
        if (kind == SecurityValidator.DestinationKind.Unc && !_credentialManager.ConnectWithStoredCredentials(path))
            throw new InvalidOperationException($"Could not connect to the network location of image '{path}'.");
        if (!File.Exists(path))
            throw new InvalidOperationException($"The image file '{path}' was not found.");

        using SecureString? password = string.IsNullOrEmpty(request.Password) ? null : RealRestoreExecutor.ToSecureString(request.Password);
        // A fresh router and engine wrapper are built for each run around the host's shared
        // engine.
        var router = new EalCallbackRouter(new RealEalEngine(_ealHost.Engine), new RealEalCallbackRegistrar());
        var result = new ValidationResultDto();
        try
        {
            // The run counts as a file backup when the extension equals
            // ImageHeaderReader.FileBackupExtension, compared ignoring case.
            router.RunValidate(new EalValidateRequest
            {
                BackupPath = path,
                Password = password,
                IsFileBackup = string.Equals(Path.GetExtension(path), ImageHeaderReader.FileBackupExtension, StringComparison.OrdinalIgnoreCase)
            }, new RealRestoreExecutor.ThrottledProgressSink(jobId, _jobManager, ProgressThrottle), cancellationToken);
            // Reached only when the engine run returned without throwing.
            result.IsValid = true;
        }
        catch (EalRunException ex)
        {
            // Logged as a warning because a damaged image is a result of the job, not a failure of
            // it.
            _logger.LogWarning("Validation job {JobId}: the engine found {Path} not valid: {Error}", jobId, path, ex.Message);
            result.IsValid = false;
            result.Errors.Add(ex.Message);
        }
        return result;
    }
}
