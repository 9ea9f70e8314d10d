using MelsaRa.DiskImage.EAL.Lib;

namespace MelsaRa.DiskImage.EngineAdapter;

/// <summary>
/// The 19 callback slots + 17 question slots of <c>DiskImageEAL</c>,
/// using real EAL types.
/// </summary>
public interface IEalCallbackRegistrar
{
    /// <summary>
    /// Each slot holds one handler, so registering again for a slot presumably replaces the earlier
    /// one.
    /// </summary>
    void Set(EalCallbackSlot slot, DiskImageEAL._OnCallback handler);
    void SetQuestion(EalQuestionSlot slot, DiskImageEAL._OnImageCallback handler);
    /// <summary>
    /// Clears every callback and question slot.
    /// </summary>
    void ResetAll();
}
