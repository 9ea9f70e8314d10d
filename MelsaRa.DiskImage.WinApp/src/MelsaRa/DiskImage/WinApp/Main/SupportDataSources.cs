using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelsaRa.DiskImage.Resources.Properties;
using MelsaRa.DiskImage.Shared.Configuration;
using MelsaRa.DiskImage.Shared.Logic.Backup;
using MelsaRa.Shared.Lib.Base.Support;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;


namespace MelsaRa.DiskImage.WinApp.Main;

using Resources = MelsaRa.DiskImage.Resources.Properties.Resources;

/// <summary>
/// The support-data sources of Disk Image Premium: the application tree and the local Service tree.
/// </summary>
internal static class SupportDataSources
{
  /// <summary>
  /// Machine-wide logs under the shared application data folder, collected with their subfolders
  /// and shared by the App and the Service.
  /// </summary>
  private static string GlobalLogsFolder
    => Path.Combine(SharedConfig.CommonApplicationData, "Logs");

  /// <summary>
  /// Resolved from the machine's common application data folder, not from SharedConfig, so it
  /// points at the local Service regardless of the App's own data location.
  /// </summary>
  private static string ServiceDataFolder
    => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaRa", "DiskImage", "Service");

  /// <summary>
  /// The Service engine log is outside the Service data folder, under a separate product tree.
  /// </summary>
  private static string ServiceEngineLogFile
    => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaRa", "RalleTor", "Logs", "engine.log");

  /// <summary>
  /// Fortress mode and BlueCon have no local Service, so none of the Service sources or log
  /// locations are added then.
  /// </summary>
  private static bool HasService
    => !SharedConfig.IsFortressMode && !SharedConfig.IsBlueCon;

  /// <summary>Gets the support-data sources, including the local Service tree when the Service runs locally.</summary>
  public static IEnumerable<SupportDataSource> Get()
  {
    // The order of the list is the order in which the sources are offered.
    List<SupportDataSource> sources = [];

    // App - always included
    sources.Add(SupportDataSource.ForFolder(Resources.SupportData_Category_AppLogs, SharedConfig.LoggingPath, "App/Logs", false, "*.log"));
    sources.Add(CrashDumps(Resources.SupportData_Category_AppLogs, SharedConfig.LoggingPath, "App/Logs"));
    // Settings files are grouped as settings and left out by default.
    sources.Add(Settings(SupportDataSource.ForFile(Resources.SupportData_Category_Settings, SharedConfig.UserSettings.GetConfigFilename(), "App/Settings")));
    // The global settings are redacted of both licence elements before being collected.
    sources.Add(Settings(SupportDataSource.ForFile(Resources.SupportData_Category_Settings, SharedConfig.GlobalSettings.GetConfigFilename(), "Global") with { TransformText = RedactLicense }));

    // Global - machine-wide, shared by the App and the Service
    sources.Add(SupportDataSource.ForFolder(Resources.SupportData_Category_AppLogs, GlobalLogsFolder, "Global/Logs", true, "*.log"));
    // Crash dumps in the global logs are searched in subfolders too, matching the global log
    // source.
    sources.Add(CrashDumps(Resources.SupportData_Category_AppLogs, GlobalLogsFolder, "Global/Logs") with { IncludeSubfolders = true });

    // Backup plans - one subtree per plan
    sources.AddRange(BackupPlans());

    // Service - only a local Service under this same installation owns this data
    if (HasService)
    {
      sources.Add(SupportDataSource.ForFolder(Resources.SupportData_Category_Service, ServiceDataFolder, "Service", false, "jobs.json", "cloud-uploads.json"));
      sources.Add(SupportDataSource.ForFolder(Resources.SupportData_Category_Service, Path.Combine(ServiceDataFolder, "logs"), "Service/logs", false, "*.json"));
      sources.Add(Settings(SupportDataSource.ForFolder(Resources.SupportData_Category_Service, ServiceDataFolder, "Service", false, "schedules.json", "email-notifications.json")));
      sources.Add(CrashDumps(Resources.SupportData_Category_Service, Path.Combine(ServiceDataFolder, "logs"), "Service/logs"));

      // The Service engine log lives with the Engine's logs, not with the Service's data
      sources.Add(SupportDataSource.ForFile(Resources.SupportData_Category_Service, ServiceEngineLogFile, "Service"));

      // The Service Windows event-log entries; the Service writes under the current name, with the legacy source kept for old entries
      string eventLogFile = ExportServiceEventLog();
      // No event-log source is added when the export failed, timed out or found no entries.
      if (eventLogFile != null)
      {
        sources.Add(SupportDataSource.ForFile(Resources.SupportData_Category_EventLog, eventLogFile, "Service"));
      }
    }

    return sources;
  }

  /// <summary>Adds the log locations, including the local Service log when it exists.</summary>
  public static void AddLogLocations(SupportText supportText)
  {
    // A heading line that the following entries are listed under.
    supportText.AddText("Logs");
    supportText.AddText("LogEnabled (App)", SharedConfig.GlobalSettings.LogEnabled.ToString());
    supportText.AddText("LogEngineEnabled", SharedConfig.GlobalSettings.LogEngineEnabled.ToString());
    supportText.AddText("Log (App)", SharedConfig.WinAppLoggingFilename);
    supportText.AddText("Log (Engine)", SharedConfig.EngineLoggingFilename);
    supportText.AddText("Log (Tray)", SharedConfig.TrayAppLoggingFilename);
    supportText.AddText("Logs (Global)", GlobalLogsFolder);

    // These entries are listed only when the Service sources are collected too.
    if (HasService)
    {
      supportText.AddText("Log (Service engine)", ServiceEngineLogFile);
      supportText.AddText("Job logs (Service)", Path.Combine(ServiceDataFolder, "logs"));
      supportText.AddText("Event log (Service)", @"Windows Logs > Application, source ""JalbeVoService""");
    }
  }

  /// <summary>
  /// Settings are opt-in: the group is set and IncludedByDefault is turned off, keeping the rest of
  /// the source.
  /// </summary>
  private static SupportDataSource Settings(SupportDataSource source)
    => source with { Group = Resources.SupportData_Group_Settings, IncludedByDefault = false };

  /// <summary>
  /// Crash dumps are opt-in, like settings, because they are large and may hold memory contents.
  /// </summary>
  private static SupportDataSource CrashDumps(string category, string folder, string archiveFolder)
    => SupportDataSource.ForFolder(category, folder, archiveFolder, false, "*.dmp") with { Group = Resources.SupportData_Group_CrashDumps, IncludedByDefault = false };

  /// <summary>
  /// Gets the sources per backup plan (named with its description where available), restricted to the plan's
  /// text files and its configuration.
  /// </summary>
  private static IEnumerable<SupportDataSource> BackupPlans()
  {
    // A missing root folder yields no plan sources rather than failing.
    string rootFolder = BackupSet.RootFolder;
    if (!Directory.Exists(rootFolder))
    {
      yield break;
    }

    // Descriptions of the known plans; only the folder names when no settings are available
    Dictionary<Guid, string> descriptions = [];
    // Settings may be unavailable or fail to load; plans then fall back to their ID as the name.
    try
    {
      // ToList takes a copy so a change to the plan list during enumeration can't break the loop.
      foreach (BackupSet backupSet in SharedConfig.GlobalSettings.BackupSets.ToList())
      {
        if (!string.IsNullOrWhiteSpace(backupSet.Description))
        {
          descriptions[backupSet.ID] = backupSet.Description;
        }
      }
    }
    catch (Exception ex)
    {
      Log?.Debug("SupportDataSources: backup plan names not available: " + ex.Message);
    }

    foreach (string planFolder in Directory.EnumerateDirectories(rootFolder))
    {
      // Only folders named by a GUID are plan folders; anything else in the root is skipped.
      if (!Guid.TryParse(Path.GetFileName(planFolder), out Guid id))
      {
        continue;
      }

      // The clone folder gets its own category; other plans use their description, or their ID
      // when it has none.
      string category = id == SharedGlobals.CloneID
        ? Resources.SupportData_Category_CloneReports
        : string.Format(Resources.SupportData_Category_Plan, descriptions.TryGetValue(id, out string description) ? description : id.ToString());

      // The job-relevant files for this plan: its text files and its configuration, with the stored password removed
      yield return SupportDataSource.ForFolder(category, planFolder, $"Plans/{id}", false, "*.txt");
      // The plan configuration is opt-in and has its stored password removed.
      yield return Settings(SupportDataSource.ForFile(category, Path.Combine(planFolder, "backup.cfg"), $"Plans/{id}") with { TransformText = text => SupportText.RedactElement(text, "Password") });
    }
  }

  /// <summary>
  /// Both licence elements are removed, the first before the second.
  /// </summary>
  internal static string RedactLicense(string text) => SupportText.RedactElement(SupportText.RedactElement(text, "License"), "License2");

  /// <summary>The system's ANSI code page - the encoding of the text the child process writes to its redirected output.</summary>
  private static System.Text.Encoding AnsiCodePage()
  {
    // Make sure the extended code pages are available, or the ANSI code page below would fall back to UTF-8
    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    // Code page 0 asks for the system's default ANSI code page.
    return System.Text.Encoding.GetEncoding(0);
  }

  /// <summary>Exports the Service Windows event-log entries to a log file - the Service doesn't keep one itself.</summary>
  private static string? ExportServiceEventLog()
  {
    try
    {
      // The Service writes its entries under its current name, with older builds under a legacy one
      const string query = "*[System[Provider[@Name='JalbeVoService' or @Name='JalvaTra']]]";
      // Newest first (/rd:true), at most 1000 entries, as plain text.
      ProcessStartInfo startInfo = new("wevtutil.exe", $"qe Application /q:\"{query}\" /c:1000 /rd:true /f:text")
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardOutput = true,
        StandardOutputEncoding = AnsiCodePage()
      };
      using Process? process = Process.Start(startInfo);
      if (process is null)
      {
        return null;
      }

      // The output is read fully before waiting, so the child can't block on a full output pipe.
      string result = process.StandardOutput.ReadToEnd();
      // After 15 seconds or with empty output the export is dropped.
      if (!process.WaitForExit(15000) || string.IsNullOrWhiteSpace(result))
      {
        return null;
      }

      string exportFolder = Path.Combine(Path.GetTempPath(), "JalbeVo_SupportData");
      // The export goes to a fixed file in the temp folder, overwritten on each call.
      _ = Directory.CreateDirectory(exportFolder);
      string exportFile = Path.Combine(exportFolder, "ServiceEventLog.txt");
      File.WriteAllText(exportFile, result, System.Text.Encoding.UTF8);
      return exportFile;
    }
    catch (Exception ex)
    {
      // Any failure only drops the event-log source; support data collection goes on.
      Log?.Warning(ex, "SupportDataSources: exporting the service event log failed");
      return null;
    }
  }
}
