using System.IO;

namespace AlveRex.Services;

/// <summary>Отбирает кадры ровно одной игры по папке её образа: правило долговечное, а pid кэшируется на 5 с.</summary>
internal sealed class LiveGameFrameFilter
{
    private int _requestedPid;
    private readonly string _folder;
    private readonly Func<int, string> _readPath;
    private readonly Dictionary<int, (double At, bool Game)> _cache = new();

    public LiveGameFrameFilter(int requestedPid, Func<int, string> readPath)
    {
        _requestedPid = requestedPid;
        _readPath = readPath;
        // The folder is read once; an empty result means only the exact requested pid is ever
        // accepted.
        _folder = Folder(_readPath(_requestedPid));
    }

    public bool Accept(int pid)
    {
        if (pid <= 0)
        {
            return false;
        }

        if (pid == _requestedPid)
        {
            return true;
        }

        if (_folder.Length == 0)
        {
            return false;
        }

        var now = StutterHunterService.MonotonicSeconds;
        // Each pid's folder check is reused for 5 seconds, so a reused pid is rechecked soon
        // after.
        if (_cache.TryGetValue(pid, out var cached) && now - cached.At < 5)
        {
            return cached.Game;
        }

        var folder = Folder(_readPath(pid));
        var game = folder.Length > 0
            && string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase);
        // Clearing everything at 256 entries caps memory with no per-entry eviction.
        if (_cache.Count >= 256)
        {
            _cache.Clear();
        }

        _cache[pid] = (now, game);
        return game;
    }

    private static string Folder(string path)
    {
        try
        {
            // Bad paths give an empty folder, which never matches anything. Windows paths keep
            // their folder on any platform.
            return string.IsNullOrWhiteSpace(path) ? "" : Path.GetDirectoryName(path.Replace('\\', '/')) ?? "";
        }
        catch
        {
            return "";
        }
    }
}
