using System;
using System.Collections.Generic;

namespace MelsaRa.DiskImage.Shared.Logic.Scheduling
{
    /// <summary>
    /// What a refresh learned about the second copies' transfers that's worth repainting for — a transfer that has ended
    /// for good, or one whose picture moved.
    /// </summary>
public sealed class SecondCopyUploadsChangedEventArgs(IReadOnlyList<Guid> ended) : EventArgs()
{
    // The sets whose transfer ended since the last refresh.
    public IReadOnlyList<Guid> Ended { get; } = ended;
}
}
