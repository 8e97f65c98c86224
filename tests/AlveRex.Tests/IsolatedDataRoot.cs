using System.Runtime.CompilerServices;
using AlveRex.Core;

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
        Environment.SetEnvironmentVariable(AppPaths.DataRootOverrideEnvironmentVariable, root);
    }
}
