using System.IO;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaRex.Tests;

static class TestSetup
{
    /// <summary>
    /// Runs before any test reads Paths: the data folder goes to a fresh temporary folder. On Linux
    /// LocalApplicationData follows XDG_DATA_HOME, and only a folder that exists is taken.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataAtTemp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "raldarex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
