/*
 * Defines three caller elevation levels, valued 0, 1 and 2 in declared order.
 */
namespace MelsaRa.DiskImage.Service.Security;

public enum CallerElevation
{
    None,
    LimitedAdministrator,
    Elevated
}
