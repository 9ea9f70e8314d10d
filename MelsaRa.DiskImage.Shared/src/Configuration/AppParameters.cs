/*
 * Turns the program's command-line arguments into switches and values: maintenance and show flags,
 * a background backup ID, a language code and a file to open. ParseParameters first lets the base
 * class validate the whole array and stops at once if that fails. It then walks each argument
 * through a chain of keyword checks; arguments that match no keyword are tried as prefixed values,
 * as a toast launch, and finally as a plain file path. A bad argument clears IsValid but does not
 * stop the loop, so later arguments are still applied. ToString renders the parsed state back as
 * switches for logging.
 */
using System;

using MelsaRa.DiskImage.Shared.Configuration.Settings;
using MelsaRa.DiskImage.Shared.Logic;
using MelsaRa.DiskImage.Shared.Logic.Network;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;

namespace MelsaRa.DiskImage.Shared.Configuration;

public class AppParameters : BaseParameters
{
    /// <summary>
    /// These two are public so callers can build arguments; the private ones below are only read by
    /// ParseParameters and ToString.
    /// </summary>
    public const string PARAMETER_OPENFILE = "/FILE:";
    public const string PARAMETER_BACKGROUND = "/BACKGROUND";

    /// <summary>
    /// The trailing colon matters: only arguments starting with "/BACKUP:" reach the GUID branch,
    /// so a bare "/BACKUP" falls through to the file-path test instead.
    /// </summary>
    private const string PARAMETER_BACKUP = "/BACKUP:";
    private const string PARAMETER_REMOVETASKS = "/REMOVETASKS";
    private const string PARAMETER_PREPAREUNINSTALL = "/PREPAREUNINSTALL";
    private const string PARAMETER_PREPAREUPDATE = "/PREPAREUPDATE";
    private const string PARAMETER_SYNCSCHEDULES = "/SYNCSCHEDULES";
    private const string PARAMETER_CLEANUP = "/CLEANUP";
    private const string PARAMETER_SHOWBACKUPS = "/SHOWBACKUPS";
    private const string PARAMETER_SHOWSETTINGS = "/SHOWSETTINGS";
    private const string PARAMETER_SHOWTASKS = "/SHOWTASKS";
    private const string PARAMETER_SHOWREPORTS = "/SHOWREPORTS";
    private const string PARAMETER_EXPORTLANGUAGEFILE = "/EXPORTLANG";
    /// <summary>
    /// Uses a dash, not a slash, and is compared by whole-string equality rather than by prefix.
    /// </summary>
    private const string PARAMETER_TOASTACTIVATED = "-ToastActivated";

    public enum FileOpenAction
    {
        None = 0,
        Manage,
        Mount,
        Restore
    };

    public bool RunApplicationInBackground { get; set; } = false;
    public bool RunBackupInBackground { get; set; } = false;
    public bool RemoveAllTasks { get; set; } = false;
    public bool PrepareUninstall { get; set; } = false;
    public bool PrepareUpdate { get; set; } = false;
    public bool SyncSchedules { get; set; } = false;
    public bool Cleanup { get; set; } = false;

    /// <summary>
    /// The token passed with <c>/PREPAREUNINSTALL:token</c> /
    /// <c>/PREPAREUPDATE:token</c> / <c>/SYNCSCHEDULES:token</c>, or <c>null</c> when the keyword appears bare.
    /// </summary>
    public string? MaintenanceToken { get; set; }

    public bool ShowBackups { get; set; } = false;
    public bool ShowSettings { get; set; } = false;
    public bool ShowTasks { get; set; } = false;
    public bool ShowReports { get; set; } = false;

    /// <summary>
    /// Set by the /FILE: branch as soon as a filename is present, even if that name later fails the
    /// whitespace check.
    /// </summary>
    public bool IsFileOpen { get; set; } = false;
    public FileOpenAction OpenAction { get; set; } = FileOpenAction.None;
    
    /// <summary>
    /// Stays Guid.Empty unless a "/BACKUP:" argument parses; RunBackupInBackground is set together
    /// with it.
    /// </summary>
    public Guid BackupID { get; set; } = Guid.Empty;
    public string Filename { get; set; } = string.Empty;

    /// <summary>
    /// Lists IsValid, the language and each true flag in a fixed order, each switch followed by a
    /// space, with the backup switch last and unspaced. Filename and MaintenanceToken are not
    /// included. Example: IsValid true, LangCode "de", background set gives "Success: True:
    /// /LANG:de /BACKGROUND ".
    /// </summary>
    public override string ToString()
    {
        string s = $"Success: {IsValid}: ";

        if (!string.IsNullOrEmpty(LangCode))
        {
            s = s + "/LANG:" + LangCode + " ";
        }

        if (RunApplicationInBackground)
        {
            s += "/BACKGROUND ";
        }

        if (RemoveAllTasks)
        {
            s += "/REMOVETASKS ";
        }

        if (this.PrepareUninstall)
        {
            s += "/PREPAREUNINSTALL ";
        }

        if (this.PrepareUpdate)
        {
            s += "/PREPAREUPDATE ";
        }

        if (this.SyncSchedules)
        {
            s += "/SYNCSCHEDULES ";
        }

        if (this.Cleanup)
        {
            s += "/CLEANUP ";
        }

        if (this.ShowBackups)
        {
            s += "/SHOWBACKUPS ";
        }

        if (this.ShowSettings)
        {
            s += "/SHOWSETTINGS ";
        }

        if (this.ShowTasks)
        {
            s += "/SHOWTASKS ";
        }

        if (this.ShowReports)
        {
            s += "/SHOWREPORTS ";
        }

        if (RunBackupInBackground)
        {
            s += $"{PARAMETER_BACKUP}{BackupID}";
        }

        return s;
    }

    /// <summary>
    /// Returns the value of a <c>KEY:value</c> argument, or <c>null</c> when the argument carries no value
    /// (the bare keyword).
    /// </summary>
    private static string? SwitchValue(string arg, string key)
    {
        // The length test runs first, so arg[key.Length] is never read past the end. With key
        // "/PREPAREUPDATE" (14 chars), "/PREPAREUPDATE" and "/PREPAREUPDATE:" (length 14 and 15)
        // both return null, while "/PREPAREUPDATE:abc" passes because arg[14] is ':'.
        if (arg.Length <= key.Length + 1 || arg[key.Length] != ':')
        {
            return null; // bare keyword — no token was supplied
        }

        // The caller has already matched the keyword, so the prefix itself is not checked here.
        // "/PREPAREUPDATE:abc" yields "abc"; a value that trims to nothing also gives null.
        string? value = arg.Substring(key.Length + 1).Trim();
        return value.Length > 0 ? value : null;
    }

    public bool ParseParameters(string[] args)
    {
        try
        {
            // IsValid is written here first, and the branches below only ever lower it to false,
            // so one bad argument makes the whole call return false.
            IsValid = base.ParseParameters(args);

            if (!IsValid)
            {
                return false;
            }

            // A null or empty array skips the loop and returns whatever the base parse decided.
            if (args != null && args.Length >= 1)
            {
                Internals.Log?.Info("Parse parameters");

                // The GetArgument checks receive the untrimmed argument, while SwitchValue and the
                // prefix checks below use the trimmed copy.
                foreach (string argument in args)
                {
                    string trimmed = argument.Trim();

                    // Exactly one branch handles each argument. The keyword checks come before the
                    // prefix checks in the else block, so an argument matching a keyword is never
                    // treated as a language, file or path.
                    if (GetArgument(argument, PARAMETER_BACKGROUND))
                    {
                        this.RunApplicationInBackground = true;
                    }
                    else if (GetArgument(argument, PARAMETER_REMOVETASKS))
                    {
                        this.RemoveAllTasks = true;
                    }
                    else if (GetArgument(argument, PARAMETER_PREPAREUNINSTALL))
                    {
                        this.PrepareUninstall = true;
                        // Each maintenance keyword overwrites MaintenanceToken, so when several
                        // appear the last one wins, even if it is bare and sets null.
                        this.MaintenanceToken = SwitchValue(trimmed, PARAMETER_PREPAREUNINSTALL);
                    }
                    else if (GetArgument(argument, PARAMETER_PREPAREUPDATE))
                    {
                        this.PrepareUpdate = true;
                        this.MaintenanceToken = SwitchValue(trimmed, PARAMETER_PREPAREUPDATE);
                    }
                    else if (GetArgument(argument, PARAMETER_SYNCSCHEDULES))
                    {
                        this.SyncSchedules = true;
                        this.MaintenanceToken = SwitchValue(trimmed, PARAMETER_SYNCSCHEDULES);
                    }
                    else if (GetArgument(argument, PARAMETER_CLEANUP))
                    {
                        this.Cleanup = true;
                    }
                    else if (GetArgument(argument, PARAMETER_SHOWBACKUPS))
                    {
                        this.ShowBackups = true;
                    }
                    else if (GetArgument(argument, PARAMETER_SHOWSETTINGS))
                    {
                        this.ShowSettings = true;
                    }
                    else if (GetArgument(argument, PARAMETER_SHOWREPORTS))
                    {
                        this.ShowReports = true;
                    }
                    else if (GetArgument(argument, PARAMETER_SHOWTASKS))
                    {
                        this.ShowTasks = true;
                    }
                    else
                    {
                        // Matched case-insensitively at position 0 of the trimmed argument, so
                        // leading spaces in the raw argument do not prevent a match.
                        if (trimmed.IndexOf(PARAMETER_BACKUP, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            try
                            {
                                // "/BACKUP:" is 8 characters, so an argument of length 8 or less
                                // carries no GUID and is rejected without calling Guid.Parse.
                                if (trimmed.Length <= PARAMETER_BACKUP.Length)
                                {
                                    Internals.Log?.Error("Backup parameter missing GUID value: " + trimmed);
                                    this.IsValid = false;
                                    continue;
                                }

                                string guidValue = trimmed.Substring(PARAMETER_BACKUP.Length);

                                if (string.IsNullOrWhiteSpace(guidValue))
                                {
                                    Internals.Log?.Error("Backup parameter GUID is empty: " + trimmed);
                                    this.IsValid = false;
                                    continue;
                                }

                                // A malformed GUID throws FormatException here and is handled by
                                // the filtered catch below. Several valid /BACKUP: arguments leave
                                // the last ID in place.
                                this.BackupID = Guid.Parse(guidValue);
                                this.RunBackupInBackground = true;
                                // Skips the language, file, toast and path checks, which would
                                // otherwise treat the same argument as an unknown parameter.
                                continue;
                            }
                            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentNullException || ex is ArgumentOutOfRangeException)
                            {
                                Internals.Log?.Error("Invalid GUID format in parameter: " + trimmed, ex);
                                this.IsValid = false;
                                continue;
                            }
                        }

                        // "/LANG:de" gives LangCode "de"; "/LANG:" alone is 6 characters and fails
                        // the length test.
                        if (trimmed.IndexOf("/LANG:", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            if (trimmed.Length <= "/LANG:".Length)
                            {
                                Internals.Log?.Error("Language parameter missing value: " + trimmed);
                                IsValid = false;
                            }
                            else
                            {
                                LangCode = trimmed.Substring("/LANG:".Length);

                                if (string.IsNullOrWhiteSpace(LangCode))
                                {
                                    Internals.Log?.Error("Invalid language code parameter: " + trimmed);
                                    IsValid = false;
                                }
                            }
                        }
                        else if (trimmed.IndexOf(PARAMETER_OPENFILE, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            if (trimmed.Length <= PARAMETER_OPENFILE.Length)
                            {
                                Internals.Log?.Error("File parameter missing filename: " + trimmed);
                                IsValid = false;
                            }
                            else
                            {
                                string filePath = trimmed.Substring(PARAMETER_OPENFILE.Length);
                                // When the resolver returns null, the path is kept exactly as
                                // given, so a local path survives unchanged.
                                Filename = NetworkDrivePathResolver.ResolveMappedDriveToUnc(filePath) ?? filePath;
                                IsFileOpen = true;

                                if (string.IsNullOrWhiteSpace(Filename))
                                {
                                    Internals.Log?.Error("Invalid filename parameter: " + trimmed);
                                    IsValid = false;
                                }
                            }
                        }
                        else if (string.Equals(trimmed, PARAMETER_TOASTACTIVATED, StringComparison.OrdinalIgnoreCase))
                        {
                            // Launched by a toast notification click. A normal app launch — nothing more to do here.
                            Internals.Log?.Info("Launched by a toast notification click");
                        }
                        else
                        {
                            try
                            {
                                // This last-resort branch accepts a bare path such as a
                                // double-clicked file. Only its existence is checked, and unlike
                                // /FILE: it leaves IsFileOpen and OpenAction unchanged.
                                string candidatePath = NetworkDrivePathResolver.ResolveMappedDriveToUnc(trimmed) ?? trimmed;

                                if (NetworkAwareFile.Exists(candidatePath))
                                {
                                    Filename = candidatePath;
                                }
                                else
                                {
                                    Internals.Log?.Warning("Unknown parameter: " + trimmed);
                                    // Anything that is not an existing file, including a
                                    // misspelled switch, invalidates the whole parse.
                                    IsValid = false;
                                }
                            }
                            catch (Exception ex) when (ex is ArgumentException || ex is System.IO.PathTooLongException || ex is NotSupportedException)
                            {
                                Internals.Log?.Error("Invalid file path in parameter: " + trimmed, ex);
                                IsValid = false;
                            }
                        }
                    }
                }
            }

            // Any flags set before or after a failing argument are still kept on the object, so
            // callers should check this result before acting on them.
            return IsValid;
        }
        catch (Exception ex)
        {
            // Catch any unexpected exception from string operations or parameter processing
            Internals.Log?.Error("AppParameters.ParseParameters: Unexpected error parsing parameters", ex);
            // Errors the branch-level catches do not cover end up here, so the method reports
            // failure instead of throwing.
            IsValid = false;
            return false;
        }
    }

    public static string CreateStartArgument()
    {
        // Builds the argument string from an empty string plus the background switch only, the
        // switch that ParseParameters maps to RunApplicationInBackground.
        return AddParameter(string.Empty, PARAMETER_BACKGROUND);
    }
}
