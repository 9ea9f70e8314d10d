namespace MelsaRa.DiskImage.Service.Hosting;

/// <summary>
/// What the running service knows about itself: when it started and whether the imaging engine
/// has been loaded.
/// </summary>
public sealed class ServiceState
{
    public DateTime StartedAtUtc { get; } = DateTime.UtcNow;

    /// <summary>Set by <see cref="EalHost"/> once the engine is initialised.</summary>
    public volatile bool EngineLoaded;
}
