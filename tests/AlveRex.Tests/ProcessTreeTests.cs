using AlveRex.Models;

namespace AlveRex.Tests;

public class ProcessTreeTests
{
    [Fact]
    public void DescendantsListChildrenBeforeGrandchildrenAndLeaveOutTheRootAndStrangers()
    {
        // 10 → 20, 21; 20 → 30; 40 belongs to another tree.
        var parents = new Dictionary<int, int> { [10] = 1, [20] = 10, [21] = 10, [30] = 20, [40] = 1 };

        var descendants = ProcessTree.Descendants(10, parents);

        Assert.Equal(3, descendants.Count);
        Assert.Equal(new[] { 20, 21 }, descendants.Take(2).Order());
        Assert.Equal(30, descendants[2]);
    }

    [Fact]
    public void ParentLoopFromReusedIdsEndsAndListsEachProcessOnce()
    {
        // 10 → 20 → 30 → 10 again (a reused parent id closes the loop).
        var parents = new Dictionary<int, int> { [10] = 30, [20] = 10, [30] = 20 };

        Assert.Equal(new[] { 20, 30 }, ProcessTree.Descendants(10, parents));
    }
}

public class GameFocusTreeTests
{
    [Fact]
    public void GameTreeKeepsTheLauncherFamilyButNotWhatElseTheShellStarted()
    {
        // Shell 100 started launcher 200 and a browser 300; the launcher started game 400 and a
        // helper 500; the game started 600.
        var parents = new Dictionary<int, int> { [100] = 4, [200] = 100, [300] = 100, [400] = 200, [500] = 200, [600] = 400 };

        var tree = AlveRex.Services.GameFocusService.ExpandGameProcessTree(400, parents, id => id == 100);

        Assert.Equal(new[] { 200, 400, 500, 600 }, tree.Order());
    }
}
