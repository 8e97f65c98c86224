using System.Diagnostics;
using AlveRex.Models;
using AlveRex.Optimization.Boost;

namespace AlveRex.Tests;

public class BoostProcessToolsTests
{
    [Fact]
    public void NoStreamingAppIsAProtectedName()
    {
        // Stream mode skips protected names, so a second streaming app could never be picked up.
        Assert.All(BoostProcessTools.StreamingAppNames, name => Assert.False(BoostProcessTools.IsProtectedName(name)));
    }

    [Fact]
    public void SystemProcessesAreProtectedAndCloudSyncIsNot()
    {
        // The upper-case name shows the protected-name check ignores case.
        Assert.True(BoostProcessTools.IsProtectedName("SVCHOST"));
        Assert.False(BoostProcessTools.IsProtectedName("OneDrive"));
    }

    [Fact]
    public void TheProgramNeverClassifiesItselfAsThrottleable()
    {
        using var self = Process.GetCurrentProcess();

        // The current process is Protected even when the second argument is empty.
        Assert.Equal(BoostProcessClass.Protected, BoostProcessTools.Classify(self, ""));
    }
}
