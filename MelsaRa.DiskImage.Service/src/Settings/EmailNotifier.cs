using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelsaRa.DiskImage.Contracts.DTOs;
using MelsaRa.DiskImage.Service.Jobs;
using Microsoft.Extensions.Hosting;

namespace MelsaRa.DiskImage.Service.Settings;

/// <summary>
/// The e-mail notification settings the app stores with the service, and the result mails sent
/// when a backup, restore, clone or transfer ends. Runs that the service's stop cut off are
/// reported at the next start. The SMTP password is kept encrypted for this machine (DPAPI).
/// Templates may use {Operation}, {Result}, {Name}, {Computer}, {Started}, {Finished}, {Error}.
/// </summary>
public sealed class EmailNotifier : IHostedService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IJobManager _jobManager;
    private readonly IScheduleStore _scheduleStore;
    private readonly ILogger<EmailNotifier> _logger;
    private readonly string _path;
    private readonly object _lock = new();
    private Stored _stored;

    public EmailNotifier(IJobManager jobManager, IScheduleStore scheduleStore, ILogger<EmailNotifier> logger)
    {
        _jobManager = jobManager;
        _scheduleStore = scheduleStore;
        _logger = logger;
        _path = Path.Combine(ServiceIdentity.DataDirectory, "email-notifications.json");
        _stored = Load();
    }

    /// <summary>The settings without their password; HasPassword tells whether one is kept.</summary>
    public EmailNotificationSettingsDto Get()
    {
        lock (_lock)
        {
            EmailNotificationSettingsDto copy = JsonSerializer.Deserialize<EmailNotificationSettingsDto>(
                JsonSerializer.Serialize(_stored.Settings))!;
            copy.Password = null;
            copy.HasPassword = _stored.ProtectedPassword is { Length: > 0 };
            return copy;
        }
    }

    /// <summary>Stores the settings; a null password keeps the one stored before.</summary>
    public EmailNotificationSettingsDto Save(EmailNotificationSettingsDto settings)
    {
        lock (_lock)
        {
            // A null password keeps the stored ciphertext, an empty one removes it, and any other
            // value is encrypted anew. So saving back the DTO from Get, whose Password is null,
            // keeps the password.
            string? protectedPassword = settings.Password is null
                ? _stored.ProtectedPassword
                : settings.Password.Length == 0 ? null : Protect(settings.Password);
            // This is cleared before the object is kept and written, so the plain password never
            // reaches the file. The caller's object is cleared as well.
            settings.Password = null;
            _stored = new Stored { Settings = settings, ProtectedPassword = protectedPassword };
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(_stored, JsonOptions));
        }
        return Get();
    }

    /// <summary>Sends a test mail with the stored settings; null when it went out, else why not.</summary>
    public async Task<string?> SendTestAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SendAsync("Test", "This is a test message of the backup service's e-mail notifications.", cancellationToken)
                .ConfigureAwait(false);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The test e-mail could not be sent");
            return ex.InnerException is { } inner ? $"{ex.Message} {inner.Message}" : ex.Message;
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _jobManager.JobReachedTerminalState += OnJobEnded;
        // Each pending mail is sent on the thread pool, so the service start does not wait for the
        // SMTP server.
        foreach (JobDto job in _jobManager.TakePendingResultMails())
            _ = Task.Run(() => NotifyAsync(job, stoppedByService: true));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _jobManager.JobReachedTerminalState -= OnJobEnded;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The handler returns at once, so the job manager does not wait for the SMTP server.
    /// NotifyAsync logs a failed send itself.
    /// </summary>
    private void OnJobEnded(JobDto job) => _ = Task.Run(() => NotifyAsync(job));

    /// <param name="stoppedByService">A run the service's stop cut off: mailed as a failure.</param>
    private async Task NotifyAsync(JobDto job, bool stoppedByService = false)
    {
        EmailNotificationSettingsDto settings;
        lock (_lock)
            settings = _stored.Settings;
        // && binds tighter than ||, so a run counts as failed when it Failed, or when it was
        // Cancelled by the service's own stop.
        bool failed = job.State == JobState.Failed || stoppedByService && job.State == JobState.Cancelled;
        // A Cancelled run that the service did not stop is never mailed. A success is mailed only
        // when SendOnSuccess is set.
        if (!settings.Enabled || job.Type is not (JobType.Backup or JobType.Restore or JobType.Clone or JobType.Transfer)
            || !failed && (job.State == JobState.Cancelled || !settings.SendOnSuccess))
            return;
        BackupDefinitionDto? definition = job.DefinitionId is { } id
            ? await _scheduleStore.GetAsync(id).ConfigureAwait(false) : null;
        // Only a definition that turns notification off stops the mail. A job without a definition
        // id, or whose definition is no longer found, is still mailed.
        if (definition is { EmailNotification: false })
            return;

        string operation = Display(settings.OperationDisplayNames, job.Type.ToString());
        string result = Display(settings.ResultDisplayNames, job.State.ToString());
        // A blank template falls back to the default text. {Name} is the definition's name, else
        // the BackupSetName metadata, else empty. {Started} uses CreatedAtUtc when the run never
        // started. Times use the local "g" format.
        string Fill(string? template, string fallback) => (string.IsNullOrWhiteSpace(template) ? fallback : template)
            .Replace("{Operation}", operation).Replace("{Result}", result)
            .Replace("{Name}", definition?.Name ?? job.ContextMetadata?.GetValueOrDefault("BackupSetName") ?? string.Empty)
            .Replace("{Computer}", Environment.MachineName)
            .Replace("{Started}", (job.StartedAtUtc ?? job.CreatedAtUtc).ToLocalTime().ToString("g"))
            .Replace("{Finished}", job.CompletedAtUtc?.ToLocalTime().ToString("g") ?? string.Empty)
            .Replace("{Error}", job.ErrorMessage ?? string.Empty);
        try
        {
            await SendAsync(
                Fill(failed ? settings.SubjectFailedTemplate : settings.SubjectSuccessTemplate, "{Operation} on {Computer}: {Result}"),
                Fill(settings.BodyTemplate, "{Operation} {Name} on {Computer}: {Result}\nStarted: {Started}\nFinished: {Finished}\n{Error}"),
                CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Result mail for job {JobId} sent", job.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The result mail for job {JobId} could not be sent", job.Id);
        }
    }

    private async Task SendAsync(string subject, string body, CancellationToken cancellationToken)
    {
        EmailNotificationSettingsDto settings;
        string? password;
        lock (_lock)
        {
            settings = _stored.Settings;
            // The password is decrypted under the same lock in which the settings are read, so
            // both come from one Save.
            password = _stored.ProtectedPassword is { Length: > 0 } p ? Unprotect(p) : null;
        }
        if (string.IsNullOrWhiteSpace(settings.SmtpHost) || string.IsNullOrWhiteSpace(settings.FromAddress)
            || string.IsNullOrWhiteSpace(settings.ToAddresses))
            throw new InvalidOperationException("The SMTP server, the sender and the recipients must be set.");

        using var message = new MailMessage { From = new MailAddress(settings.FromAddress), Subject = subject, Body = body };
        foreach (string to in settings.ToAddresses.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            message.To.Add(to);
        using var client = new SmtpClient(settings.SmtpHost, settings.SmtpPort) { EnableSsl = settings.UseStartTls };
        if (!string.IsNullOrEmpty(settings.Username))
            client.Credentials = new NetworkCredential(settings.Username, password);
        await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
    }

    private static string Display(Dictionary<string, string>? names, string key) =>
        names is not null && names.TryGetValue(key, out string? name) ? name : key;

    /// <summary>
    /// With LocalMachine scope, any process on this computer can decrypt the value, but a copy of
    /// the file on another computer cannot.
    /// </summary>
    private static string Protect(string password) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));

    private static string Unprotect(string stored) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine));

    private Stored Load()
    {
        try
        {
            // A missing file or the JSON literal null gives default settings. An unreadable file
            // is quarantined and defaults are used.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path)) ?? new Stored();
        }
        catch (Exception ex)
        {
            AtomicFile.Quarantine(_path, ex, _logger);
        }
        return new Stored();
    }

    private sealed class Stored
    {
        public EmailNotificationSettingsDto Settings { get; set; } = new();
        public string? ProtectedPassword { get; set; }
    }
}
