/*
 * Declares writing a byte span at a given offset, plus a separate Flush call.
 */
using System;

namespace MelsaRa.BuildPE.MediaWriter.Storage;

/// <summary>Positioned block I/O.</summary>
internal interface IBlockTarget
{
    void Write(long offset, ReadOnlySpan<byte> data);

    void Flush();
}
