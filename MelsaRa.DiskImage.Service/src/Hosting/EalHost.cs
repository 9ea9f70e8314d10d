using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.EAL.Lib;
using Microsoft.Extensions.Hosting;

namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// Owns the service's one <see cref="DiskImageEAL"/>, initialised when the service starts. Jobs
/// check <see cref="IsReady"/> before they touch <see cref="Engine"/>.
/// </summary>
public sealed class EalHost : IHostedService
{
    private readonly ServiceState _state;
    private readonly IEngineSettingsProvider _settings;
    private readonly ILogger<EalHost> _logger;
    private DiskImageEAL? _engine;

    /// <summary>The registry key the engine reads its log settings from (SharedConfig.EngineLoggingRegKey in the app).</summary>
    private const string EngineLoggingRegKey = @"SOFTWARE\ALRITRA\ALRITRA DiskImage Premium";

    public EalHost(ServiceState state, IEngineSettingsProvider settings, ILogger<EalHost> logger)
    {
        _state = state;
        _settings = settings;
        _logger = logger;
    }

    public bool IsReady => _engine is { IsInitialized: true };

    public DiskImageEAL Engine => _engine ?? throw new InvalidOperationException("The imaging engine is not loaded.");

    /// <summary>Loads the engine; a failure is logged and leaves the service running without it.</summary>
    public void Initialize()
    {
        if (IsReady)
            return;
        try
        {
            string? logFile = _settings.IsEngineLoggingEnabled
                ? Path.Combine(_settings.GlobalSettingsPath, "Logs", "engine.log")
                : null;
            _engine = new DiskImageEAL(logFile, EngineLoggingRegKey);
            _state.EngineLoaded = _engine.IsInitialized;
            _logger.LogInformation("Imaging engine initialised");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The imaging engine could not be initialised; imaging jobs fail until the service is restarted");
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Initialize();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
