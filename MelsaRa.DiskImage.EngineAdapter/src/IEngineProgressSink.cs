/*
 * Receives each EalProgress value through one Report call.
 */
namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>Receives progress reports.</summary>
public interface IEngineProgressSink
{
    void Report(EalProgress progress);
}
