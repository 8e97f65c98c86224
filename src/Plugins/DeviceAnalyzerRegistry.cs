using AlveRex.Services;

namespace AlveRex.Plugins.Abstractions;

/// <summary>
/// The device analyzers the program can scan the machine with, looked up by id ignoring letter
/// case, the way GamePluginRegistry holds the game plugins.
/// </summary>
public sealed class DeviceAnalyzerRegistry
{
    private readonly Dictionary<string, IDeviceAnalyzer> _analyzers;

    public DeviceAnalyzerRegistry(IEnumerable<IDeviceAnalyzer> analyzers)
    {
        // Two analyzers with one id make ToDictionary throw while the registry is built.
        _analyzers = analyzers.ToDictionary(analyzer => analyzer.Id, StringComparer.OrdinalIgnoreCase);
        if (_analyzers.Count == 0) throw new InvalidOperationException("Не зарегистрирован ни один анализатор устройства.");
    }

    public IReadOnlyCollection<IDeviceAnalyzer> All => _analyzers.Values;

    public IDeviceAnalyzer GetRequired(string id)
        => _analyzers.TryGetValue(id, out var analyzer) ? analyzer : throw new KeyNotFoundException($"Анализатор устройства '{id}' не зарегистрирован.");
}
