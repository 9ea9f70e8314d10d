/*
 * Defines a three-member enum in which Ignore is 0, Report is 1 and Fail is 2.
 */
using MelsaRa.DiskImage.EAL.Lib.Support;

namespace MelsaRa.DiskImage.EAL.Lib;

public enum SilentEngineErrorPolicy
{
    Ignore,

    Report,

    Fail
}
