namespace MelsaRa.DiskImage.Shared.Logic.VirtualDisk;

using System;

/// <summary>
/// Diagnostic sink for the VHD/VHDX layer. Silent when no sink is installed.
/// </summary>
public static class VirtualDiskLog
{
    /// <summary>Severity of a log event.</summary>
    public enum Level { Debug, Info, Warning }

    /// <summary>Replaceable sink; null when no sink is installed.</summary>
    public static Action<Level, string>? Sink { get; set; }

    /// <summary>Logs a debug event.</summary>
    public static void Debug  (string message) => Sink?.Invoke(Level.Debug,   message);
    /// <summary>Logs an informational event.</summary>
    public static void Info   (string message) => Sink?.Invoke(Level.Info,    message);
    /// <summary>Logs a warning event.</summary>
    public static void Warning(string message) => Sink?.Invoke(Level.Warning, message);
}
