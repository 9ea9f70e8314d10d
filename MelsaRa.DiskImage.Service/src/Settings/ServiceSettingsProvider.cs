/*
 * Loads engine settings from an XML file in a shared ProgramData folder, once on construction and
 * again on each Reload, and exposes the last values read through the IEngineSettingsProvider
 * properties. ResolveSettingsFile picks which file to open, then Reload streams it with an
 * XmlReader, picks out two elements and steps past everything else. Errors are logged, not thrown,
 * so the fields keep whatever they held before the failing read.
 */
using System.Xml;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.Engine;

namespace MelsaRa.DiskImage.Service.Settings;

/// <summary>
/// Reads the shared settings file for the service from the ProgramData folder, preferring the
/// current file name over the pre-rename one.
/// </summary>
public sealed class ServiceSettingsProvider : IEngineSettingsProvider
{
    private const string SettingsFileName = "RalleTorPremium.cfg";
    private const string LegacySettingsFileName = "RalleTor.cfg";

    private readonly ILogger<ServiceSettingsProvider> _logger;
    private readonly string _globalSettingsPath;

    private string? _defaultBackupDestination;

    private bool _engineLoggingEnabled;
    /// <summary>
    /// Set only by Reload, and only when engine logging is enabled.
    /// </summary>
    private string? _engineLogFilePath;

    public ServiceSettingsProvider(ILogger<ServiceSettingsProvider> logger)
        : this(logger, null)
    {
    }

    public ServiceSettingsProvider(ILogger<ServiceSettingsProvider> logger, string? globalSettingsPath)
    {
        _logger = logger;
        // A null path falls back to CommonApplicationData\MelsaRa\OO DiskImage; the two-argument
        // constructor lets a caller point at another folder.
        _globalSettingsPath = globalSettingsPath ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelsaRa", "OO DiskImage");
        Reload();
    }

    #region IEngineSettingsProvider

    public string? DefaultBackupDestination => _defaultBackupDestination;
    public bool IsEngineLoggingEnabled => _engineLoggingEnabled;
    public string? EngineLogFilePath => _engineLogFilePath;
    public string GlobalSettingsPath => _globalSettingsPath;

    /// <summary>Reloads settings from disk. Safe to call at any time.</summary>
    public void Reload()
    {
        try
        {
            var configFilePath = ResolveSettingsFile();
            if (configFilePath is null)
            {
                _logger.LogWarning(
                    "Settings file not found: neither {Current} nor {Legacy} exists in {Path}",
                    SettingsFileName, LegacySettingsFileName, _globalSettingsPath);
                return;
            }

            // The share flags let the file be read while another process has it open for writing
            // or is replacing it.
            using var fs = new FileStream(configFilePath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Prohibiting DTDs and clearing the resolver stops the file from pulling in external
            // entities.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using var xmlReader = XmlReader.Create(fs, readerSettings);

            // Each branch advances the reader, either through Read or through ReadElementContent*,
            // so the loop always reaches EOF. Element names match at any depth.
            while (!xmlReader.EOF)
            {
                if (xmlReader.NodeType != XmlNodeType.Element)
                {
                    xmlReader.Read();
                    continue;
                }

                switch (xmlReader.Name)
                {
                    case "LogEngineEnabled":
                        // Takes XML boolean text such as "true" or "1"; other text throws into the
                        // catch below.
                        _engineLoggingEnabled = xmlReader.ReadElementContentAsBoolean();
                        break;
                    case "DefaultBackupDestination":
                        _defaultBackupDestination = xmlReader.ReadElementContentAsString();
                        break;
                    default:
                        // Read steps into an unknown element's children rather than skipping them,
                        // so known elements nested inside it are still found.
                        xmlReader.Read();
                        break;
                }
            }

            if (_engineLoggingEnabled)
                _engineLogFilePath = Path.Combine(_globalSettingsPath, "Logs", "engine.log");

            _logger.LogInformation(
                "Settings loaded from: {Path}, EngineLogging={Enabled}",
                configFilePath, _engineLoggingEnabled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load settings from: {Path}", _globalSettingsPath);
        }
    }

    /// <summary>Returns the settings file to read, preferring the current name over the
    /// pre-rename one, or null when neither exists.</summary>
    private string? ResolveSettingsFile()
    {
        var currentPath = Path.Combine(_globalSettingsPath, SettingsFileName);
        // When both files exist, the current name wins.
        if (File.Exists(currentPath))
            return currentPath;

        var legacyPath = Path.Combine(_globalSettingsPath, LegacySettingsFileName);
        if (File.Exists(legacyPath))
        {
            _logger.LogInformation(
                "Using the pre-rename settings file {Legacy}; the app migrates it to {Current} on its next start",
                legacyPath, SettingsFileName);
            return legacyPath;
        }

        return null;
    }

    #endregion
}
