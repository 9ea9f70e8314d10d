namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>
/// A disk was refused as a write target.
/// </summary>
public sealed class TargetRefusedException(string message) : Exception(message);
