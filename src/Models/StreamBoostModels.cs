/*
 * Defines the data shapes for the stream-boost feature. Three preset balance options carry
 * localized text and accent colours. Candidate and snapshot types record a process's identity and
 * its captured priority, affinity, QoS and memory-priority settings. A boost snapshot groups the
 * game and OBS entries with GPU preferences and background lists. The state and live-metric
 * classes return localized placeholder text for any text property left unset.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using AlveRex.Core;

namespace AlveRex.Models;

public sealed record StreamBalanceOption(
StreamBalanceMode Mode,
string Name,
string Description,
string AccentHex)
{
    /// <summary>
    /// This is an expression-bodied property, so every read builds a new three-item list and calls
    /// Lang.T again. The order GameFirst, Balanced, StreamFirst matters because Resolve falls back
    /// to index 1.
    /// </summary>
    public static IReadOnlyList<StreamBalanceOption> Defaults =>
    [
    new(
        StreamBalanceMode.GameFirst,
        Lang.T("Приоритет игре", "Game first"),
        Lang.T("Кодировщику выделяется минимальный набор ядер. Больше FPS в игре, стрим держится за счёт запаса.",
               "The encoder keeps a minimal set of cores. More FPS in the game; the stream runs on the remaining headroom."),
        "#35DEFF"),
    new(
        StreamBalanceMode.Balanced,
        Lang.T("Баланс", "Balanced"),
        Lang.T("Примерно треть ядер закреплена за OBS, остальные — за игрой. Оптимально для x264 и NVENC.",
               "Roughly a third of the cores is pinned to OBS, the rest to the game. The sweet spot for x264 and NVENC."),
        "#7C5CFF"),
    new(
        StreamBalanceMode.StreamFirst,
        Lang.T("Приоритет стриму", "Stream first"),
        Lang.T("Кодировщик получает больше ядер и приоритет выше игры. Для высокого битрейта и записи в 1440p/4K.",
               "The encoder gets more cores and a priority above the game. For high bitrate and 1440p/4K recording."),
        "#FF4FD8")
    ];

    public static StreamBalanceOption Resolve(StreamBalanceMode mode)
    {
        // FirstOrDefault gives null when no entry matches, for example a mode cast from an
        // unlisted integer, and ?? then returns Defaults[1], the Balanced option. On that path the
        // list is built twice.
        return Defaults.FirstOrDefault(item => item.Mode == mode) ?? Defaults[1];
    }
}

/// <summary>
/// Describes a process offered for selection. Its string properties start as empty strings rather
/// than null.
/// </summary>
public sealed class StreamProcessCandidate
{
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public string ExecutablePath { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public long WorkingSetBytes { get; init; }
}

/// <summary>
/// Each Captured flag shows whether its fields hold a real reading. Without it, an uncaptured
/// AffinityMask of 0 or QoS masks of 0 could not be told apart from captured zero values.
/// </summary>
public sealed class StreamProcessSnapshot
{
    public int ProcessId { get; init; }
    public string ProcessName { get; init; } = "";
    public string ExecutablePath { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public ProcessPriorityClass Priority { get; init; }
    public long AffinityMask { get; init; }
    public bool AffinityCaptured { get; init; }
    public bool QosCaptured { get; init; }
    public uint QosVersion { get; init; }
    public uint QosControlMask { get; init; }
    public uint QosStateMask { get; init; }
    public bool MemoryPriorityCaptured { get; init; }
    public uint MemoryPriority { get; init; }
}

/// <summary>
/// Game and Obs may be null. Each GPU preference object is paired with an executable string. The
/// background lists start as empty arrays, so they can be enumerated without null checks.
/// </summary>
public sealed class StreamBoostSnapshot
{
    public StreamProcessSnapshot? Game { get; init; }
    public StreamProcessSnapshot? Obs { get; init; }
    public JsonObject? ObsGpuPreference { get; init; }
    public JsonObject? GameGpuPreference { get; init; }
    public string ObsGpuPreferenceExecutable { get; init; } = "";
    public string GameGpuPreferenceExecutable { get; init; } = "";
    public IReadOnlyList<BackgroundPowerQosSnapshot> BackgroundPowerQos { get; init; } = Array.Empty<BackgroundPowerQosSnapshot>();
    public IReadOnlyList<ProcessMemoryPrioritySnapshot> BackgroundMemoryPriorities { get; init; } = Array.Empty<ProcessMemoryPrioritySnapshot>();
}

/// <summary>
/// The nullable backing fields let each text property return a localized default when init was
/// skipped or given null.
/// </summary>
public sealed class StreamBoostState
{
    private readonly string? _statusText;
    private readonly string? _gameName;
    private readonly string? _obsName;
    private readonly string? _splitText;
    private readonly string? _modeText;

    public bool Active { get; init; }
    public int GameProcessId { get; init; }
    public int ObsProcessId { get; init; }
    public int TotalCores { get; init; }
    public int GameCores { get; init; }
    public int StreamCores { get; init; }
    public bool AffinityApplied { get; init; }
    public int BackgroundProcesses { get; init; }

    public IReadOnlyList<string> Partners { get; init; } = Array.Empty<string>();

    /// <summary>
    /// HasPartners and PartnersText both test Partners.Count, so they always agree.
    /// </summary>
    public bool HasPartners => Partners.Count > 0;

    public string PartnersText
    {
        get
        {
            if (Partners.Count == 0)
            {
                // An empty partner list gives an empty string, not localized text.
                return "";
            }

            // For example, Partners ["A", "B"] becomes "A, B" inside the localized sentence.
            var joined = string.Join(", ", Partners);
            return Lang.T($"Вместе с ней подхвачено: {joined} — те же ядра и тот же приоритет. Эфир через виртуальную камеру ведёт она.",
                          $"Picked up alongside it: {joined} — the same cores and priority. It is the app running the broadcast through the virtual camera.");
        }
    }
    public string GameName
    {
        // GameName and ObsName fall back to the shared dash placeholder returned by Dash.
        get { return _gameName ?? Dash; }
        init { _gameName = value; }
    }
    public string ObsName
    {
        get { return _obsName ?? Dash; }
        init { _obsName = value; }
    }
    public string ModeText
    {
        // The fallback label matches the Balanced option that Resolve returns for unknown modes.
        get { return _modeText ?? Lang.T("Баланс", "Balanced"); }
        init { _modeText = value; }
    }
    public string SplitText
    {
        get { return _splitText ?? Lang.T("Ядра не распределены", "Cores not split"); }
        init { _splitText = value; }
    }
    public string StatusText
    {
        get { return _statusText ?? Lang.T("Стрим-режим не запущен", "Stream mode is off"); }
        init { _statusText = value; }
    }
    private static string Dash { get { return "—"; } }
}

/// <summary>
/// The CPU and RAM texts default directly to a dash. The load, health and detail texts use backing
/// fields, so their localized fallback is computed on each read.
/// </summary>
public sealed class StreamLiveMetrics
{
    private readonly string? _gameLoadText;
    private readonly string? _obsLoadText;
    private readonly string? _healthText;
    private readonly string? _detailText;

    public bool GameAlive { get; init; }
    public bool ObsAlive { get; init; }
    public string GameCpuText { get; init; } = "—";
    public string ObsCpuText { get; init; } = "—";
    public string GameRamText { get; init; } = "—";
    public string ObsRamText { get; init; } = "—";
    public string GameLoadText
    {
        get { return _gameLoadText ?? Lang.T("Игра не запущена", "Game is not running"); }
        init { _gameLoadText = value; }
    }
    public string ObsLoadText
    {
        get { return _obsLoadText ?? Lang.T("OBS не запущен", "OBS is not running"); }
        init { _obsLoadText = value; }
    }
    public string HealthText
    {
        get { return _healthText ?? Lang.T("Ожидание", "Waiting"); }
        init { _healthText = value; }
    }
    public string DetailText
    {
        get { return _detailText ?? Lang.T("Запустите OBS и игру, затем включите режим.", "Start OBS and the game, then turn the mode on."); }
        init { _detailText = value; }
    }
    /// <summary>
    /// This grey accent is the default when no health colour is supplied.
    /// </summary>
    public string AccentHex { get; init; } = "#9CA6B8";
}

/// <summary>
/// Reports whether starting stream mode succeeded, along with a message.
/// </summary>
public sealed record StreamBoostStartResult(bool Success, string Message);
