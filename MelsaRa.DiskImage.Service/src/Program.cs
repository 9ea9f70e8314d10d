/*
 * Builds the generic host, which UseWindowsService runs as a Windows service under the Service
 * Control Manager and as a console process otherwise. ConfigureServices applies the DataDirectory
 * setting, then registers every part as a singleton. Several registrations share one instance
 * under different interfaces, and ITransferExecutor dispatches between the file and cloud
 * executors. Hosted services start in the order they are added, with the pipe server last. The
 * orchestrator is disposed when the application starts stopping.
 */
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Service.Dispatch;
using MelsaRa.DiskImage.Service.Hosting;
using MelsaRa.DiskImage.Service.Jobs;
using MelsaRa.DiskImage.Service.Security;
using MelsaRa.DiskImage.Service.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MelsaRa.DiskImage.Service;

/// <summary>
/// Starts the service: under the Service Control Manager as a Windows service, otherwise as a
/// console host. Settings: <c>DataDirectory</c> (where jobs, plans and logs are kept) and
/// <c>PipeName</c> (the pipe the client library talks to).
/// </summary>
public static class Program
{
    /// <summary>
    /// The name passed to UseWindowsService.
    /// </summary>
    public const string ServiceName = "MelsaRa DiskImage Service";

    /// <summary>
    /// Completes when the host shuts down.
    /// </summary>
    public static Task Main(string[] args) => CreateHostBuilder(args).Build().RunAsync();

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = ServiceName)
            .ConfigureServices((context, services) =>
            {
                // Only a non-empty setting replaces the static default. It is set here, before any
                // service is constructed.
                if (context.Configuration["DataDirectory"] is { Length: > 0 } dataDirectory)
                    ServiceIdentity.DataDirectory = dataDirectory;
                AddServiceParts(services, context.Configuration);
            });

    private static void AddServiceParts(IServiceCollection services, IConfiguration configuration)
    {
        services.AddSingleton<ServiceState>();
        // Some services are built by factory lambdas that pass only a logger and resolve nothing
        // else.
        services.AddSingleton(sp => new ServiceSettingsProvider(sp.GetRequiredService<ILogger<ServiceSettingsProvider>>()));
        // The same settings instance is served under both its own type and
        // IEngineSettingsProvider.
        services.AddSingleton<IEngineSettingsProvider>(sp => sp.GetRequiredService<ServiceSettingsProvider>());
        services.AddSingleton<EalHost>();
        services.AddSingleton<ServiceCredentialManager>();
        services.AddSingleton<SecurityValidator>();

        services.AddSingleton<IJobManager>(sp => new JobManager(sp.GetRequiredService<ILogger<JobManager>>()));
        services.AddSingleton<IJobLogStore>(sp => new JobLogStore(sp.GetRequiredService<ILogger<JobLogStore>>()));
        // One ScheduleStore instance also serves as IScheduleStore and IRetentionJournal.
        services.AddSingleton(sp => new ScheduleStore(sp.GetRequiredService<ILogger<ScheduleStore>>()));
        services.AddSingleton<IScheduleStore>(sp => sp.GetRequiredService<ScheduleStore>());
        services.AddSingleton<IRetentionJournal>(sp => sp.GetRequiredService<ScheduleStore>());
        services.AddSingleton<IRemoteStoreFactory, RemoteStoreFactory>();
        services.AddSingleton<ISecondCopyMirror>(sp => new SecondCopyMirror(sp.GetRequiredService<SecurityValidator>(),
            sp.GetRequiredService<ServiceCredentialManager>(), sp.GetRequiredService<ILogger<SecondCopyMirror>>(),
            sp.GetRequiredService<IRemoteStoreFactory>()));
        services.AddSingleton(sp => new CloudUploadResumeStore(sp.GetRequiredService<ILogger<CloudUploadResumeStore>>()));
        services.AddSingleton<ServiceStorageResolver>();
        services.AddSingleton<ServiceRestoreEnumerator>();

        services.AddSingleton<IBackupExecutor, RealBackupExecutor>();
        services.AddSingleton<IRestoreExecutor, RealRestoreExecutor>();
        services.AddSingleton<ICloneExecutor, RealCloneExecutor>();
        services.AddSingleton<IValidateExecutor, RealValidateExecutor>();
        services.AddSingleton<RealTransferExecutor>();
        services.AddSingleton<CloudTransferExecutor>();
        // The dispatcher wraps the two concrete singletons registered just above.
        services.AddSingleton<ITransferExecutor>(sp => new DispatchingTransferExecutor(
            sp.GetRequiredService<RealTransferExecutor>(), sp.GetRequiredService<CloudTransferExecutor>()));
        // The credential manager's TryConnectWithStoredCredentials is passed as a delegate, so the
        // monitor can connect to shares.
        services.AddSingleton<IDestinationMonitor>(sp => new DestinationMonitor(sp.GetRequiredService<ILogger<DestinationMonitor>>(),
            sp.GetRequiredService<IRemoteStoreFactory>(),
            sp.GetRequiredService<ServiceCredentialManager>().TryConnectWithStoredCredentials));
        // The orchestrator is built by hand so that its Dispose can be hooked to
        // ApplicationStopping.
        services.AddSingleton(sp =>
        {
            var orchestrator = new JobOrchestrator(
                sp.GetRequiredService<IJobManager>(), sp.GetRequiredService<IBackupExecutor>(),
                sp.GetRequiredService<IRestoreExecutor>(), sp.GetRequiredService<ICloneExecutor>(),
                sp.GetRequiredService<IValidateExecutor>(), sp.GetRequiredService<ITransferExecutor>(),
                sp.GetRequiredService<IDestinationMonitor>(), sp.GetRequiredService<IJobLogStore>(),
                sp.GetRequiredService<ILogger<JobOrchestrator>>(), sp.GetRequiredService<IRetentionJournal>(),
                sp.GetRequiredService<ISecondCopyMirror>(), sp.GetRequiredService<IScheduleStore>());
            // Running jobs are marked stopped by the service before the hosted services stop and cancel their tokens.
            sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(orchestrator.Dispose);
            return orchestrator;
        });
        services.AddSingleton<EmailNotifier>();
        services.AddSingleton<IRequestDispatcher, RequestDispatcher>();

        // Started in this order: the engine first, then what runs jobs, the pipe last.
        services.AddHostedService(sp => sp.GetRequiredService<EalHost>());
        // Resolved through the singleton, so the notifier used elsewhere and the hosted service
        // are one instance.
        services.AddHostedService(sp => sp.GetRequiredService<EmailNotifier>());
        services.AddHostedService<ScheduleEngine>();
        services.AddHostedService<InterruptedUploadsResumer>();
        // PipeName comes straight from configuration and may be null when unset.
        services.AddHostedService(sp => new PipeServer(sp.GetRequiredService<IRequestDispatcher>(),
            sp.GetRequiredService<ILogger<PipeServer>>(), configuration["PipeName"]));
    }
}
