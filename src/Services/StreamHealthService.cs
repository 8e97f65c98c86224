/*
 * Audits a broadcast setup for things that take frame time from a game and returns a report of
 * findings, each with an explanation, where to change it and a cost level. Analyze first compares
 * the priority classes of the broadcast and game processes, then reads OBS settings: user.ini and
 * global.ini name the active profile and scene collection, the profile's basic.ini gives encoder,
 * preset, replay buffer and scaling values, the scene collection JSON gives visible capture
 * sources, and a plugin config gives extra canvases. Each value goes to a pure helper returning a
 * finding or null, and findings are sorted by cost.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>Читает настройки эфира и сообщает о том, что отбирает кадры у игры.
///
/// Программа не вмешивается в чужую работу: она только показывает, что именно стоит
/// и где в настройках это переключается.</summary>
public sealed class StreamHealthService
{
    /// <summary>
    /// Used only to log a warning when reading the OBS settings throws; the analysis still returns
    /// a report in that case.
    /// </summary>
    private readonly LogService _log;

    public StreamHealthService(LogService log)
    {
        _log = log;
    }

    /// <summary>Каталог настроек OBS. Считается при каждом обращении.</summary>
    private static string ObsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");

    /// <summary>
    /// Runs the synchronous analysis on the thread pool, so process queries and file reads happen
    /// off the caller's thread; errors while reading settings are caught inside Analyze and turned
    /// into a report.
    /// </summary>
    public Task<StreamHealthReport> AnalyzeAsync(int streamPid, int gamePid, StreamEncoderKind measuredEncoder) =>
        Task.Run(() => Analyze(streamPid, gamePid, measuredEncoder));

    private StreamHealthReport Analyze(int streamPid, int gamePid, StreamEncoderKind measuredEncoder)
    {
        var findings = new List<StreamFinding>();
        // A PID of 0 or less, or a process that cannot be opened, yields null, and the priority
        // comparison is then skipped.
        var streamPriority = ReadPriority(streamPid);
        var gamePriority = ReadPriority(gamePid);
        if (streamPriority is { } stream && gamePriority is { } game)
        {
            var finding = PriorityFinding(stream, game);
            if (finding is not null) findings.Add(finding);
        }

        // Without an OBS folder only the priority finding can exist; the report counts as
        // available only if that finding was produced, and its text says whether the live
        // processes were at least read.
        var obs = ObsRoot;
        if (!Directory.Exists(obs))
            return new StreamHealthReport(findings.Count > 0, LiveOnlyText(streamPriority.HasValue), findings);

        try
        {
            var user = IniFile.Read(Path.Combine(obs, "user.ini"));
            var global = IniFile.Read(Path.Combine(obs, "global.ini"));
            // The active profile folder comes from user.ini first and from global.ini only when
            // user.ini names none.
            var profileDir = IniFile.Value(user, "Basic", "ProfileDir");
            if (string.IsNullOrWhiteSpace(profileDir))
                profileDir = IniFile.Value(global, "Basic", "ProfileDir");

            // If this file is missing, Read returns an empty map, every lookup below returns "" or
            // 0, and each helper treats that as no finding.
            var profile = IniFile.Read(Path.Combine(obs, "basic", "profiles", profileDir, "basic.ini"));
            // The output mode decides where the values live: Mode=Advanced selects section AdvOut
            // with key Encoder, anything else, including a missing Mode, selects SimpleOutput with
            // key StreamEncoder.
            var advanced = IniFile.Value(profile, "Output", "Mode").Equals("Advanced", StringComparison.OrdinalIgnoreCase);
            var outputSection = advanced ? "AdvOut" : "SimpleOutput";

            var replay = ReplayBufferFinding(IniFile.Value(profile, outputSection, "RecRB"));
            if (replay is not null) findings.Add(replay);

            var encoder = EncoderFinding(IniFile.Value(profile, outputSection,
                advanced ? "Encoder" : "StreamEncoder"), measuredEncoder);
            if (encoder is not null) findings.Add(encoder);

            // The preset is read from the same output section under NVENCPreset2 in both modes.
            var preset = PresetFinding(IniFile.Value(profile, outputSection, "NVENCPreset2"));
            if (preset is not null) findings.Add(preset);

            // Unread sizes come back as 0 from IniFile.Number, which ScaleFinding rejects.
            var scale = ScaleFinding(
                IniFile.Number(profile, "Video", "BaseCX"), IniFile.Number(profile, "Video", "BaseCY"),
                IniFile.Number(profile, "Video", "OutputCX"), IniFile.Number(profile, "Video", "OutputCY"),
                IniFile.Value(profile, "Video", "ScaleType"));
            if (scale is not null) findings.Add(scale);

            // The scene collection is resolved like the profile, user.ini before global.ini; with
            // no name in either, the capture check is skipped.
            var sceneCollection = IniFile.Value(user, "Basic", "SceneCollectionFile");
            if (string.IsNullOrWhiteSpace(sceneCollection))
                sceneCollection = IniFile.Value(global, "Basic", "SceneCollectionFile");
            if (!string.IsNullOrWhiteSpace(sceneCollection))
            {
                // The setting may or may not carry the extension: "Untitled" becomes Untitled.json
                // under basic\scenes, while "Untitled.json" is used as it is.
                var name = sceneCollection.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? sceneCollection : sceneCollection + ".json";
                var capture = CaptureFinding(CountVisibleCaptures(Path.Combine(obs, "basic", "scenes", name)));
                if (capture is not null) findings.Add(capture);
            }

            var canvas = SecondCanvasFinding(CountExtraCanvases(obs));
            if (canvas is not null) findings.Add(canvas);

            var readSource = Lang.T("Прочитано из настроек OBS, профиль «" + profileDir + "»",
                "Read from the OBS settings, profile “" + profileDir + "”");
            // Once the settings were read the report counts as available even with no findings,
            // and its source text names the profile that was read.
            return new StreamHealthReport(true, readSource, Order(findings));
        }
        catch (Exception ex)
        {
            // Any exception from reading or parsing lands here and is logged with its message;
            // findings added before it, such as the priority one, are kept and returned sorted.
            _log.Warning(Lang.T("Не удалось разобрать настройки эфира", "The stream settings could not be read"),
                ex.Message);
            return new StreamHealthReport(findings.Count > 0, LiveOnlyText(streamPriority.HasValue), Order(findings));
        }
    }

    /// <summary>
    /// live is true when the broadcast process priority could be read, and picks between the
    /// processes-only text and the not-found text.
    /// </summary>
    private static string LiveOnlyText(bool live) => live
        ? Lang.T("Настройки OBS не найдены; разбор идёт только по живым процессам", "The OBS settings were not found; the audit uses the running processes only")
        : Lang.T("Настройки программы трансляции не найдены", "The streaming app settings were not found");

    /// <summary>Сначала самое дорогое, затем подсказки.</summary>
    private static IReadOnlyList<StreamFinding> Order(List<StreamFinding> findings)
    {
        // OrderBy sorts ascending by the numeric Cost value and keeps insertion order for equal
        // costs; SelfCheck expects the first finding's Cost to be 0 and the last to be Note, so
        // the most expensive level must have the lowest value.
        return findings.OrderBy(f => f.Cost).ToList();
    }

    private static ProcessPriorityClass? ReadPriority(int processId)
    {
        // Any failure while opening the process or reading its class, such as an exited process or
        // denied access, becomes null instead of ending the audit.
        if (processId <= 0) return null;
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.PriorityClass;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Программа трансляции выше игры — классическая причина проседания кадров,
    /// и настройки её не показывают. Этот случай тем и дорог, что лечится в один клик.</summary>
    internal static StreamFinding? PriorityFinding(ProcessPriorityClass stream, ProcessPriorityClass game)
    {
        // Only a strictly higher rank for the broadcast, compared through StreamBoostService.Rank,
        // is reported: AboveNormal over Normal gives a Heavy finding, while equal classes or a
        // broadcast below the game give null.
        if (StreamBoostService.Rank(stream) <= StreamBoostService.Rank(game)) return null;
        return new StreamFinding("stream-priority",
            Lang.T("Программа трансляции стоит выше игры", "The streaming app outranks the game"),
            Lang.T($"Класс приоритета: у трансляции {stream}, у игры {game}. Windows отдаёт процессор сначала ей, и игра ждёт своей очереди на каждом кадре.",
                $"Priority class: {stream} for the broadcast, {game} for the game. Windows serves it first, and the game waits its turn on every frame."),
            Lang.T("Включите стрим-режим: он сам оставит трансляции класс не выше игры и вернёт всё при остановке.",
                "Turn Stream mode on: it keeps the broadcast at or below the game and puts everything back when stopped."),
            StreamCost.Heavy);
    }

    /// <summary>Буфер повтора кодирует непрерывно и постоянно находится в памяти —
    /// это второй эфир по цене, а не по кадру.</summary>
    internal static StreamFinding? ReplayBufferFinding(string recRb)
    {
        // Only the text "true" in any letter case counts as enabled; an empty or missing key, or
        // any other value, gives null.
        if (!IsTrue(recRb)) return null;
        return new StreamFinding("replay-buffer",
            Lang.T("Включён буфер повтора", "The replay buffer is on"),
            Lang.T("Буфер повтора кодирует непрерывно, всё время эфира, поверх самой трансляции. Это второй поток через блок кодирования и постоянная запись в память.",
                "The replay buffer encodes continuously, for the whole broadcast, on top of the stream itself. That is a second pass through the encode engine and a constant write to memory."),
            Lang.T("Настройки → Вывод → снять «Включить буфер повтора», если моменты не нарезаются.",
                "Settings → Output → clear “Enable Replay Buffer” unless you cut highlights from it."),
            StreamCost.Heavy);
    }

    /// <summary>Программный x264 занимает процессор. Подтверждение по счётчикам
    /// сильнее настроек: в настройках может стоять не то, что реально идёт в эфир.</summary>
    internal static StreamFinding? EncoderFinding(string configured, StreamEncoderKind measured)
    {
        // A hardware measurement outweighs the settings, so x264 in the profile with a Hardware
        // measurement gives null.
        if (measured == StreamEncoderKind.Hardware) return null;
        var isX264 = configured.Contains("x264", StringComparison.OrdinalIgnoreCase)
                     || configured.Equals("obs_x264", StringComparison.OrdinalIgnoreCase);
        // Otherwise a finding needs either x264 in the configured name or a Software measurement:
        // "nvenc" with Software is reported, while "nvenc" or "" with Unknown is not.
        if (!isX264 && measured != StreamEncoderKind.Software) return null;
        return new StreamFinding("software-encoder",
            Lang.T("Кодирует процессор, а не видеокарта", "The CPU is encoding, not the GPU"),
            Lang.T("Программный кодировщик x264 занимает несколько ядер целиком — те самые, на которых игра считает кадр. У видеокарты для этого есть отдельный блок, который игре не мешает.",
                "The x264 software encoder takes whole cores — the same ones the game counts frames on. The GPU has a separate engine for this that does not disturb the game."),
            Lang.T("Настройки → Вывод → кодировщик NVENC (NVIDIA), AMF (AMD) или QuickSync (Intel).",
                "Settings → Output → encoder NVENC (NVIDIA), AMF (AMD) or QuickSync (Intel)."),
            StreamCost.Heavy);
    }

    /// <summary>Тяжёлые пресеты дают картинку чуть лучше на том же битрейте и занимают
    /// блок кодирования дольше — а разницу на глаз в движении не видно.</summary>
    internal static StreamFinding? PresetFinding(string preset)
    {
        // Only names of the form P plus one digit, in either case, pass the shape checks, and a
        // level of 5 or more is reported: "p5" and "p7" give findings, "p4" does not, and "hq" or
        // "" stop at the shape checks.
        if (preset.Length != 2) return null;
        if (preset[0] != 'P' && preset[0] != 'p') return null;
        if (!int.TryParse(preset[1..], out var level)) return null;
        if (level < 5) return null;
        return new StreamFinding("heavy-preset",
            Lang.T("Тяжёлый пресет кодировщика (" + preset + ")", "Heavy encoder preset (" + preset + ")"),
            Lang.T("Медленные пресеты дают чуть лучшую картинку на том же битрейте, но занимают видеокарту дольше — ту самую, которая рисует игру.",
                "Slow presets give a slightly better picture at the same bitrate, but they occupy the GPU for longer — the same GPU that draws the game."),
            Lang.T("Настройки → Вывод → пресет P4 «Сбалансированный». Разницу на глаз в движении не видно, а кадры возвращаются.",
                "Settings → Output → preset P4 “Balanced”. The difference is invisible in motion, and the frames come back."),
            StreamCost.Noticeable);
    }

    /// <summary>Передаётся меньшая картинка, чем снимается, и фильтр дорогой —
    /// каждый кадр обеспечивается на видеокарте непрерывно.</summary>
    internal static StreamFinding? ScaleFinding(int baseCx, int baseCy, int outCx, int outCy, string scaleType)
    {
        // Only the widths are checked for an unread 0; after that any size difference, in either
        // direction, goes on to the filter test.
        if (baseCx <= 0 || outCx <= 0) return null;
        if (baseCx == outCx && baseCy == outCy) return null;
        // Only lanczos and bicubic count as expensive, in any letter case: 2560×1440 to 1920×1080
        // with lanczos is reported, the same sizes with bilinear are not.
        if (!scaleType.Equals("lanczos", StringComparison.OrdinalIgnoreCase)
            && !scaleType.Equals("bicubic", StringComparison.OrdinalIgnoreCase)) return null;
        return new StreamFinding("scale-filter",
            Lang.T("Кадр уменьшается фильтром «" + scaleType + "»", "The frame is downscaled with the “" + scaleType + "” filter"),
            Lang.T($"Картинка {baseCx}×{baseCy} приводится к {outCx}×{outCy} дорогим фильтром — это работа видеокарты на каждом кадре эфира.",
                $"A {baseCx}×{baseCy} picture is resampled to {outCx}×{outCy} with an expensive filter — GPU work on every frame of the broadcast."),
            Lang.T("Настройки → Видео → фильтр масштабирования «Билинейный». На видео в движении разница не читается.",
                "Settings → Video → rescale filter “Bilinear”. The difference is not readable on moving video."),
            StreamCost.Noticeable);
    }

    internal static StreamFinding? CaptureFinding(int visibleCaptures)
    {
        // One capture source is the normal setup and 0 also stands for an unread scene, so only
        // two or more are reported, as a Heavy finding.
        if (visibleCaptures < 2) return null;
        return new StreamFinding("duplicate-capture",
            Lang.T($"Путей захвата включено сразу {visibleCaptures}", $"{visibleCaptures} capture paths are on at once"),
            Lang.T("Каждый включённый источник захвата забирает кадр отдельно. Захват экрана к тому же тянет весь рабочий стол через композитор Windows, а не только окно игры.",
                "Every visible capture source grabs the frame separately. Display capture also pulls the whole desktop through the Windows compositor, not just the game window."),
            Lang.T("Оставьте один — «Захват игры». Остальные не удаляйте, достаточно скрыть их глазом в списке источников.",
                "Keep one — Game Capture. Do not delete the others; hiding them with the eye icon is enough."),
            StreamCost.Heavy);
    }

    internal static StreamFinding? SecondCanvasFinding(int extraCanvases)
    {
        // Any extra canvas is reported, but at the Note level, so it sorts after the costlier
        // findings.
        if (extraCanvases <= 0) return null;
        return new StreamFinding("second-canvas",
            Lang.T("Работает второй холст", "A second canvas is running"),
            Lang.T($"Дополнительных холстов: {extraCanvases}. Каждый кодируется и отдаётся отдельно — это полноценный второй эфир по цене, а не копия первого.",
                $"Extra canvases: {extraCanvases}. Each one is encoded and sent separately — a full second broadcast in cost, not a copy of the first."),
            Lang.T("Так и должно быть, если вы ведёте эфир на две площадки сразу. Если вторая площадка сейчас не нужна — остановите вертикальный эфир, и кадры вернутся игре.",
                "That is expected when you stream to two platforms at once. If the second platform is not needed right now, stop the vertical broadcast and the frames go back to the game."),
            StreamCost.Note);
    }

    /// <summary>Сколько видимых источников захвата в активной сцене.
    /// Скрытый глазом источник кадров не тратит и не считается.</summary>
    private static int CountVisibleCaptures(string scenePath)
    {
        // Every failure here, from a missing file to JSON of the wrong shape where GetValue or
        // AsArray throws, gives 0, which CaptureFinding treats as no finding.
        if (!File.Exists(scenePath)) return 0;
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(scenePath))?.AsObject();
            if (json is null) return 0;
            var sources = json["sources"]?.AsArray();
            if (sources is null) return 0;

            // First pass: collect the uuids of every source in the collection whose type id is one
            // of these capture kinds; sources without a uuid cannot be matched later and are left
            // out.
            var captureIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "game_capture", "monitor_capture", "display_capture", "window_capture",
            };
            var captureUuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in sources)
            {
                var id = item?["id"]?.GetValue<string>() ?? "";
                var uuid = item?["uuid"]?.GetValue<string>() ?? "";
                if (captureIds.Contains(id) && uuid.Length > 0) captureUuids.Add(uuid);
            }
            if (captureUuids.Count == 0) return 0;

            // Second pass: the current scene is the scene source whose name equals current_scene
            // exactly, case-sensitively; only its own items are counted, and items inside other
            // scenes it contains are not followed.
            var currentScene = json["current_scene"]?.GetValue<string>() ?? "";
            var scene = sources.FirstOrDefault(item =>
                (item?["id"]?.GetValue<string>() ?? "") == "scene"
                && (item?["name"]?.GetValue<string>() ?? "") == currentScene);
            var sceneItems = scene?["settings"]?["items"]?.AsArray();
            if (sceneItems is null) return 0;

            var visible = 0;
            foreach (var item in sceneItems)
            {
                // An item with no visible flag is not false, so it counts as visible; each item is
                // counted, so the same capture source placed twice in the scene counts twice.
                if (item?["visible"]?.GetValue<bool>() == false) continue;
                var sourceUuid = item?["source_uuid"]?.GetValue<string>() ?? "";
                if (captureUuids.Contains(sourceUuid)) visible++;
            }
            return visible;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Вертикальный холст — отдельный эфир в отдельную площадку, и его кадры
    /// кодируются независимо от основного. Это не ошибка, а просьба не удивляться.</summary>
    private static int CountExtraCanvases(string root)
    {
        // The count is the length of the canvas array in the vertical-canvas plugin config; a
        // missing file, bad JSON or no such array gives 0.
        var path = Path.Combine(root, "plugin_config", "vertical-canvas", "config.json");
        if (!File.Exists(path)) return 0;
        try
        {
            var json = JsonNode.Parse(File.ReadAllText(path));
            var canvas = json?["canvas"]?.AsArray();
            return canvas?.Count ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsTrue(string value) =>
        value.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs fixed cases through the helpers, Order and StreamHealthReport, and returns the message
    /// of every check that fails; an empty list means all checks passed.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();
        void Check(bool condition, string message) { if (!condition) failures.Add(message); }

        Check(PriorityFinding(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.Normal) is not null,
            "The broadcast above the game must be reported");
        Check(PriorityFinding(ProcessPriorityClass.Normal, ProcessPriorityClass.Normal) is null,
            "Equal priorities are not a finding");
        Check(PriorityFinding(ProcessPriorityClass.BelowNormal, ProcessPriorityClass.High) is null,
            "The broadcast below the game is not a finding");
        Check(PriorityFinding(ProcessPriorityClass.AboveNormal, ProcessPriorityClass.Normal)?.Cost == StreamCost.Heavy,
            "Outranking the game is the expensive case");

        Check(ReplayBufferFinding("true") is not null, "An enabled replay buffer must be reported");
        Check(ReplayBufferFinding("false") is null, "A disabled replay buffer is not a finding");
        Check(ReplayBufferFinding("") is null, "A missing key must not be read as enabled");

        Check(EncoderFinding("x264", StreamEncoderKind.Unknown) is not null, "x264 in the settings must be reported");
        Check(EncoderFinding("obs_x264", StreamEncoderKind.Unknown) is not null, "The full x264 name must be recognised");
        Check(EncoderFinding("nvenc", StreamEncoderKind.Unknown) is null, "NVENC in the settings is not a finding");
        Check(EncoderFinding("x264", StreamEncoderKind.Hardware) is null,
            "A measurement showing the GPU encodes must outweigh the settings");
        Check(EncoderFinding("nvenc", StreamEncoderKind.Software) is not null,
            "A measurement showing the CPU encodes must outweigh the settings");
        Check(EncoderFinding("", StreamEncoderKind.Unknown) is null, "An unread setting must not become a finding");

        Check(PresetFinding("p5") is not null, "The slow preset must be reported");
        Check(PresetFinding("p7") is not null, "The slowest preset must be reported");
        Check(PresetFinding("p4") is null, "The balanced preset is not a finding");
        Check(PresetFinding("p1") is null, "The fastest preset is not a finding");
        Check(PresetFinding("") is null, "A missing preset must not become a finding");
        Check(PresetFinding("hq") is null, "An unknown preset name must not be parsed as a level");

        Check(ScaleFinding(2560, 1440, 1920, 1080, "lanczos") is not null, "An expensive downscale must be reported");
        Check(ScaleFinding(1920, 1080, 1920, 1080, "lanczos") is null, "No downscale means no finding");
        Check(ScaleFinding(2560, 1440, 1920, 1080, "bilinear") is null, "A cheap filter is not a finding");
        Check(ScaleFinding(0, 0, 0, 0, "lanczos") is null, "Unread sizes must not become a finding");

        Check(CaptureFinding(2) is not null, "Two capture paths must be reported");
        Check(CaptureFinding(1) is null, "A single capture path is the correct setup");
        Check(CaptureFinding(0) is null, "An unread scene must not become a finding");
        Check(CaptureFinding(3)?.Cost == StreamCost.Heavy, "Duplicate capture is the expensive case");

        Check(SecondCanvasFinding(1) is not null, "A second canvas must be mentioned");
        Check(SecondCanvasFinding(0) is null, "A single canvas is not a finding");
        Check(SecondCanvasFinding(1)?.Cost == StreamCost.Note,
            "A second canvas is a deliberate choice, not a mistake — it must not be reported as expensive");

        // The three findings go in as Note, Noticeable and Heavy, so the check below proves that
        // Order reverses them by cost.
        var ordered = Order(new List<StreamFinding>
        {
            SecondCanvasFinding(1)!, PresetFinding("p6")!, ReplayBufferFinding("true")!,
        });
        Check((int)ordered[0].Cost == 0 && ordered[^1].Cost == StreamCost.Note,
            "Findings must be ordered from expensive to informational");

        var report = new StreamHealthReport(true, "test", ordered);
        // Of the three findings only the replay buffer one is Heavy, so the tally must be exactly
        // 1.
        Check(report.HeavyCount == 1, "The expensive tally must count only expensive findings");
        Check(new StreamHealthReport(true, "test", Array.Empty<StreamFinding>()).HeadlineText != report.HeadlineText,
            "A clean audit must not read like one with findings");
        Check(!StreamHealthReport.Unknown.Available, "An unavailable audit must not claim to be available");

        return failures;
    }
}
