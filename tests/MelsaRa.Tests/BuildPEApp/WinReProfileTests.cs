/*
 * Loads the winre.xml build profile from the test output folder and uses reflection to check each
 * step against the CreateFunctions type. Each step must name a public method of that type that
 * returns int and takes as many parameters as the private BuildStep.ParseParameter splits from the
 * step's parameter text. It then fills PEHelper from the profile and checks the order of the first
 * and last steps, and that no unexpanded brace placeholder remains in any parameter.
 */
using System.Reflection;
using System.Xml;
using MelsaRa.BuildPE.Core;

namespace MelsaRa.Tests.BuildPEApp;

public class WinReProfileTests
{
    [Fact]
    public void WinReProfile_NamesOnlyBuildStepsThatExistWithTheirArgumentsAndEndsWithTheMedium()
    {
        var profile = new XmlDocument();
        profile.Load(Path.Combine(AppContext.BaseDirectory, "Profiles", "winre.xml"));
        var parse = typeof(BuildStep).GetMethod("ParseParameter", BindingFlags.NonPublic | BindingFlags.Static)!;
        var functions = typeof(PEHelper).Assembly.GetType("MelsaRa.BuildPE.Core.CreateFunctions")!.GetMethods();

        foreach (XmlNode step in profile.SelectNodes("cycle/steps/step")!)
        {
            int arguments = ((object[])parse.Invoke(null, new object[] { step.SelectSingleNode("parameter")!.InnerText })!).Length;
            string name = step.Attributes!["name"]!.Value;
            Assert.True(functions.Any(m => m.Name == name && m.ReturnType == typeof(int) && m.GetParameters().Length == arguments), name);
        }

        // PEHelper keeps static state, so it is cleared before filling and again at the end to
        // leave nothing for other tests.
        PEHelper.ClearAll();
        PEHelper.FillConfigVars(AppContext.BaseDirectory, null);
        PEHelper.FillAll(profile);
        Assert.Equal(new[] { "CLEANUP_BUILD", "PREPARE_IMAGE" }, PEHelper.Steps.Take(2).Select(s => s.Name));
        Assert.Equal("CREATE_WINPE_MEDIA", PEHelper.Steps.Last().Name);
        Assert.DoesNotContain(PEHelper.Steps, s => s.Parameter.Contains('{'));
        PEHelper.ClearAll();
    }
}
