using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Shared.Configuration;


namespace MelsaRa.DiskImage.Shared.Engine;

/// <summary>
/// Creates the correct implementation of <see cref="IDiskImageEngine"/>.
/// </summary>
public static class EngineFactory
{
    /// <summary>
    /// True when the direct in-process engine must be used: Fortress mode and the
    /// portable distribution have no Engine Service to call.
    /// </summary>
    public static bool ShouldForceDirectMode
        => SharedConfig.IsFortressMode || SharedConfig.IsPortable;

    /// <summary>
    /// Creates an <see cref="IDiskImageEngine"/> that runs the imaging engine in-process.
    /// Call <see cref="IDiskImageEngine.InitializeAsync"/> before using the engine.
    /// </summary>
    public static IDiskImageEngine CreateDirect()
        => new DirectEalEngine();
}
