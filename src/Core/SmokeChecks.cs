namespace AlveRex.Core;

/// <summary>
/// Runs the program's own checks for the smoke test (--smoke-test) and gathers their failures,
/// each prefixed with the check's name. A check that throws counts as one failure.
/// </summary>
public static class SmokeChecks
{
    public static async Task<IReadOnlyList<string>> RunAsync(IEnumerable<(string Name, Func<Task<IReadOnlyList<string>>> Check)> checks)
    {
        var failures = new List<string>();
        foreach (var (name, check) in checks)
        {
            try
            {
                failures.AddRange((await check()).Select(problem => $"{name}: {problem}"));
            }
            catch (Exception exception)
            {
                failures.Add($"{name}: {exception.GetType().Name}: {exception.Message}");
            }
        }
        return failures;
    }
}
