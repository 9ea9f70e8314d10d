/*
 * Names four outcomes a legacy launch attempt can end in.
 */
namespace MelsaRa.DiskImage.Client;

public enum LegacyLaunchOutcome
{
    Forwarded,
    ServiceUnavailable,
    IncompatibleService,
    Refused,
}
