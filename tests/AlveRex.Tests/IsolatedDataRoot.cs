using System.Runtime.CompilerServices;

namespace AlveRex.Tests;

/// <summary>
/// Points the program's data root at a temporary folder before any test touches AppPaths, so no
/// test reads or writes the real user data.
/// </summary>
internal static class IsolatedDataRoot
{
    [ModuleInitializer]
    internal static void Set()
    {
        var root = Path.Combine(Path.GetTempPath(), "alverex-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("MELBEVEL_DATA_ROOT", root);
    }
}
