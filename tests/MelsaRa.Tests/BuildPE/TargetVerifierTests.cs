/*
 * Checks that TargetVerifier.RequireConfirmation accepts a typed code only when it belongs to that
 * very disk and the removable-media policy still admits the disk; otherwise it throws
 * TargetRefusedException.
 */
using MelsaRa.BuildPE.MediaWriter.Safety;
using MelsaRa.BuildPE.MediaWriter.Storage;

namespace MelsaRa.Tests.BuildPE;

public class TargetVerifierTests
{
    private static readonly DiskFacts Stick = new()
    {
        Number = 2, SizeBytes = 8UL << 30, Model = "USB Stick", SerialNumber = "A1B2", BusType = DiskFacts.BusUsb, RemovableMedia = true,
    };

    private static TargetDisk Target(DiskFacts facts) => new(facts, RemovableMediaPolicy.For(false));

    [Fact]
    public void RequireConfirmation_AcceptsOnlyThisDisksOwnCode()
    {
        TargetDisk disk = Target(Stick);

        // Surrounding spaces and lower case are still accepted, so the comparison trims and
        // ignores case.
        TargetVerifier.RequireConfirmation(disk, " " + disk.ConfirmationCode.ToLowerInvariant() + " ");

        Assert.Throws<TargetRefusedException>(() => TargetVerifier.RequireConfirmation(disk, null));
        // The code of another stick, even one in the same slot, confirms nothing here.
        string other = Target(Stick with { SerialNumber = "C3D4" }).ConfirmationCode;
        Assert.NotEqual(disk.ConfirmationCode, other);
        Assert.Throws<TargetRefusedException>(() => TargetVerifier.RequireConfirmation(disk, other));
    }

    [Fact]
    public void RequireConfirmation_RefusesADiskThePolicyNoLongerAdmits()
    {
        // The code matches, yet a system disk is refused, so the policy is checked again at
        // confirmation time.
        TargetDisk system = Target(Stick with { IsSystem = true });

        Assert.Throws<TargetRefusedException>(() => TargetVerifier.RequireConfirmation(system, system.ConfirmationCode));
    }
}
