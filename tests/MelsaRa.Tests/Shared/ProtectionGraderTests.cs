/*
 * Pins down ProtectionGrader's rules. GradeFor turns a protection level, an age and whether
 * backups run automatically into a grade, and gives None when there is no age. Cap limits a grade
 * to a ceiling, and Overall merges a primary grade with an optional second one.
 */
using MelsaRa.DiskImage.Shared.ViewModel;

namespace MelsaRa.Tests.Shared;

public class ProtectionGraderTests
{
    [Theory]
    [InlineData(ProtectionLevel.Data, 1, true, ProtectionGrade.Excellent)]
    [InlineData(ProtectionLevel.Data, 5, false, ProtectionGrade.Good)]
    [InlineData(ProtectionLevel.Data, 20, true, ProtectionGrade.Fair)]
    [InlineData(ProtectionLevel.Data, 31, true, ProtectionGrade.Poor)]
    [InlineData(ProtectionLevel.System, 7, false, ProtectionGrade.VeryGood)]
    public void GradeFor_AgeBands(ProtectionLevel level, int age, bool automatic, ProtectionGrade expected)
    {
        Assert.Equal(expected, ProtectionGrader.GradeFor(level, age, automatic));
    }

    [Fact]
    public void CapAndOverall()
    {
        Assert.Equal(ProtectionGrade.None, ProtectionGrader.GradeFor(ProtectionLevel.Data, null, true));
        // FailureCap lowers Excellent to Fair, while UnreachableCap leaves None unchanged instead
        // of raising it.
        Assert.Equal(ProtectionGrade.Fair, ProtectionGrader.Cap(ProtectionGrade.Excellent, ProtectionGrader.FailureCap));
        Assert.Equal(ProtectionGrade.None, ProtectionGrader.Cap(ProtectionGrade.None, ProtectionGrader.UnreachableCap));

        // A null second grade leaves the first as it is; VeryGood with Good stays VeryGood, but
        // VeryGood with Fair falls to Good.
        Assert.Equal(ProtectionGrade.Excellent, ProtectionGrader.Overall(ProtectionGrade.Excellent, null));
        Assert.Equal(ProtectionGrade.VeryGood, ProtectionGrader.Overall(ProtectionGrade.VeryGood, ProtectionGrade.Good));
        Assert.Equal(ProtectionGrade.Good, ProtectionGrader.Overall(ProtectionGrade.VeryGood, ProtectionGrade.Fair));
        // A None second grade does not pull Poor down, and a None first grade stays None even when
        // the second is Poor.
        Assert.Equal(ProtectionGrade.Poor, ProtectionGrader.Overall(ProtectionGrade.Poor, ProtectionGrade.None));
        Assert.Equal(ProtectionGrade.None, ProtectionGrader.Overall(ProtectionGrade.None, ProtectionGrade.Poor));
    }
}
