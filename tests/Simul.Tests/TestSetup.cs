using System.Runtime.CompilerServices;

namespace Simul.Tests;

internal static class TestSetup
{
    /// <summary>
    /// LocalApplicationData is $XDG_DATA_HOME on Linux (and "" when it does not exist), so the
    /// settings and models of the whole test run go to one temporary folder made here.
    /// </summary>
    [ModuleInitializer]
    internal static void PointAppDataAtTemp()
    {
        var folder = Directory.CreateTempSubdirectory("simul-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
