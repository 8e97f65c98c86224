using AlveRex.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlveRex.Services;

/// <summary>То, кодирует ли OBS картинку программно (на процессоре) или на видеокарте.</summary>
public enum StreamEncoderKind
{
    /// <summary>Не определён — например, OBS не установлен.</summary>
    Unknown,
    /// <summary>На процессоре (x264, SVT-AV1…) — процессорное время делят трансляция и игра.</summary>
    Software,
    /// <summary>На видеокарте (NVENC, AMF, Quick Sync…) — нагрузка почти только на GPU.</summary>
    Hardware
}

/// <param name="Kind">Программный или аппаратный кодировщик.</param>
/// <param name="Name">Системное имя установки, например «obs_x264».</param>
public sealed record StreamEncoder(StreamEncoderKind Kind, string Name)
{
    /// <summary>Имя для показа в журнале.</summary>
    public string DisplayName
    {
        get
        {
            // An empty Name adds no parentheses, so measured verdicts print without an empty "()";
            // the self-check guards this.
            var name = Name.Length == 0 ? "" : $" ({Name})";
            // The Unknown label ignores Name entirely.
            return Kind switch
            {
                StreamEncoderKind.Software => Lang.T($"программный{name}", $"software{name}"),
                StreamEncoderKind.Hardware => Lang.T($"аппаратный{name}", $"hardware{name}"),
                _ => Lang.T("не определён", "not detected"),
            };
        }
    }

    /// <summary>Кодировщик не определён.</summary>
    public static StreamEncoder Unknown { get; } = new(StreamEncoderKind.Unknown, "");
}

/// <summary>
/// Определяет, чем OBS кодирует трансляцию: программный кодировщик работает на процессоре
/// и забирает его время у игры, аппаратный грузит только блок кодирования видеокарты.
///
/// Источников два: <c>basic.ini</c> профиля OBS — что настроено к запуску,
/// и замер нагрузки — что реально идёт.
/// </summary>
public static class StreamEncoderProbe
{
    /// <summary>Признаки аппаратных кодировщиков в имени: nvenc, amf, qsv, quicksync, vaapi,
    /// videotoolbox, mf_.</summary>
    private static readonly string[] HardwareMarkers =
        ["nvenc", "amf", "qsv", "quicksync", "vaapi", "videotoolbox", "mf_"];

    /// <summary>Программные кодировщики OBS: x264, SVT-AV1 и прочие на процессоре.</summary>
    private static readonly string[] SoftwareMarkers =
        ["x264", "svt", "aom", "x265"];

    /// <summary>
    /// Загрузка блока кодирования видеокарты (в процентах), начиная с которой
    /// кодирование считается аппаратным; граница в один процент отсекает шум счётчика.
    /// </summary>
    private const double EncodeBusyPercent = 1;

    /// <summary>
    /// Загрузка процессора кодирующим процессом (в процентах), начиная с которой
    /// при простаивающем блоке кодирования кодирование считается программным.
    /// </summary>
    private const double EncodeCpuPercent = 18;

    /// <summary>
    /// Читает настройки OBS из стандартного каталога <c>%APPDATA%\obs-studio</c>.
    /// </summary>
    /// <returns>Что OBS готовит к записи; <see cref="StreamEncoderKind.Unknown"/>,
    /// если файла нет или кодировщик не опознан.</returns>
    public static StreamEncoder Detect()
        => Detect(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "obs-studio"));

    /// <param name="obsConfigRoot">Каталог настроек OBS (с <c>global.ini</c>
    /// и <c>basic/profiles</c>): профиль по указателю из него, а без такого —
    /// профиль с самым свежим файлом.</param>
    public static StreamEncoder Detect(string obsConfigRoot)
    {
        try
        {
            // A missing settings folder yields Unknown directly rather than through the catch.
            if (!Directory.Exists(obsConfigRoot)) return StreamEncoder.Unknown;
            var profile = ResolveProfileDirectory(obsConfigRoot);
            // The resolved value is the basic.ini path itself, not a folder; null means no usable
            // profile was found.
            if (profile is null || !File.Exists(profile)) return StreamEncoder.Unknown;
            return FromBasicIni(File.ReadAllLines(profile));
        }
        catch
        {
            return StreamEncoder.Unknown; // неудачное чтение не должно сорвать анализ
        }
    }

    /// <summary>Путь к <c>basic.ini</c> профиля, выбранного как в OBS: по «ProfileDir»
    /// из секции Basic файла global.ini, а без него (или если файла профиля нет) —
    /// самый свежий среди профилей.</summary>
    static string? ResolveProfileDirectory(string root)
    {
        var profiles = Path.Combine(root, "basic", "profiles");
        if (!Directory.Exists(profiles)) return null;
        var global = Path.Combine(root, "global.ini");
        if (File.Exists(global))
        {
            var pointed = ReadValue(File.ReadAllLines(global), "Basic", "ProfileDir");
            if (!string.IsNullOrWhiteSpace(pointed))
            {
                // The pointer from global.ini is used only if that profile's basic.ini exists;
                // otherwise the newest-profile rule below applies.
                var candidate = Path.Combine(profiles, pointed, "basic.ini");
                if (File.Exists(candidate)) return candidate;
            }
        }
        // Picks the profile whose basic.ini was written most recently. Folders without basic.ini
        // are skipped, and the result is null when no profile has one.
        return Directory.EnumerateDirectories(profiles)
            .Select(item => Path.Combine(item, "basic.ini"))
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Разбирает <c>basic.ini</c>: кодировщик по выбранному режиму выхода,
    /// запасной — из другой секции (<c>SimpleOutput</c> или <c>AdvOut</c>).</summary>
    public static StreamEncoder FromBasicIni(IReadOnlyList<string> lines)
    {
        // A missing Mode reads as an empty string, which is not "Advanced", so the simple-mode
        // section is tried first by default.
        var advanced = ReadValue(lines, "Output", "Mode")
            .Equals("Advanced", StringComparison.OrdinalIgnoreCase);
        var chosen = advanced
            ? ReadValue(lines, "AdvOut", "Encoder")
            : ReadValue(lines, "SimpleOutput", "StreamEncoder");
        if (string.IsNullOrWhiteSpace(chosen))
        {
            // Falls back to the other output section when the key for the chosen mode is missing
            // or blank. For example, a file with no Output section is treated as simple mode,
            // finds no SimpleOutput.StreamEncoder and takes AdvOut.Encoder instead.
            chosen = advanced
                ? ReadValue(lines, "SimpleOutput", "StreamEncoder")
                : ReadValue(lines, "AdvOut", "Encoder");
        }
        return Classify(chosen);
    }

    /// <summary>
    /// Относит имя кодировщика OBS к аппаратным или программным по признакам в имени.
    /// </summary>
    /// <returns>Программный, аппаратный или неизвестный кодировщик; никогда не
    /// <c>null</c>.</returns>
    public static StreamEncoder Classify(string encoderId)
    {
        if (string.IsNullOrWhiteSpace(encoderId)) return StreamEncoder.Unknown;
        // Matching uses a lowercased copy, but the returned Name keeps the original case, with
        // only surrounding spaces trimmed.
        var id = encoderId.Trim().ToLowerInvariant();
        // Hardware markers are checked before software ones, so a name matching both lists counts
        // as hardware. Reordering these checks would change the verdict for such names.
        if (HardwareMarkers.Any(marker => id.Contains(marker, StringComparison.Ordinal)))
            return new StreamEncoder(StreamEncoderKind.Hardware, encoderId.Trim());
        if (SoftwareMarkers.Any(marker => id.Contains(marker, StringComparison.Ordinal)))
            return new StreamEncoder(StreamEncoderKind.Software, encoderId.Trim());
        return StreamEncoder.Unknown;
    }

    /// <summary>
    /// Решение по замеру.
    ///
    /// Блок кодирования занят ⇒ кодирование на нём — аппаратное; кодирующий процесс заметно
    /// грузит процессор ⇒ программное; ни того ни другого ⇒ ничего не подтверждено.
    /// Занятость блока кодирования проверяется первой.
    /// </summary>
    internal static StreamEncoder FromMeasurement(double videoEncodePercent, double processCpuPercent)
    {
        // Нечисловой замер (NaN, бесконечность) не даёт вердикта.
        if (!double.IsFinite(videoEncodePercent) || !double.IsFinite(processCpuPercent))
            return StreamEncoder.Unknown;
        // A busy encode unit wins over CPU load. For example, (30, 60) is hardware, (0, 40) is
        // software, and (0.5, 17.9) is unknown because both readings fall below their thresholds
        // of 1 and 18 percent.
        if (videoEncodePercent >= EncodeBusyPercent)
            return new StreamEncoder(StreamEncoderKind.Hardware, "");
        if (processCpuPercent >= EncodeCpuPercent)
            return new StreamEncoder(StreamEncoderKind.Software, "");
        return StreamEncoder.Unknown;
    }

    /// <summary>Значение ключа из указанной секции INI; пустая строка, если его нет.
    /// Строки-комментарии (<c>;</c>, <c>#</c>) пропускаются.</summary>
    private static string ReadValue(IReadOnlyList<string> lines, string section, string key)
    {
        var inSection = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // A comment is recognised only when ';' or '#' is the first non-space character; a
            // trailing ';' stays part of the value.
            if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
            // Only a line both opening and closing with brackets counts as a header. Every header
            // resets inSection, so keys under any other section are ignored.
            if (line[0] == '[' && line[^1] == ']')
            {
                inSection = line[1..^1].Equals(section, StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection) continue;
            var separator = line.IndexOf('=');
            // Skips lines with no '=' and lines whose key would be empty (starting with '=').
            if (separator <= 0) continue;
            // The first matching key wins. The value is everything after the first '=', so values
            // may themselves contain '='.
            if (line[..separator].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return line[(separator + 1)..].Trim();
        }
        return "";
    }

    /// <summary>Самопроверка распознавания кодировщиков и разбора настроек;
    /// возвращает список найденных проблем (пустой, если всё в порядке).</summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var problems = new List<string>();
        // These identifiers must keep their classification; any change to the marker lists has to
        // leave these checks passing.
        foreach (var hardware in new[] { "jim_nvenc", "nvenc", "obs_nvenc_h264_tex", "h264_texture_amf", "obs_qsv11", "av1_texture_amf" })
            if (Classify(hardware).Kind != StreamEncoderKind.Hardware)
                problems.Add($"аппаратный кодировщик {hardware}");
        foreach (var software in new[] { "obs_x264", "x264", "svt_av1", "aom_av1" })
            if (Classify(software).Kind != StreamEncoderKind.Software)
                problems.Add($"программный кодировщик {software}");
        if (Classify("").Kind != StreamEncoderKind.Unknown)
            problems.Add("пустая настройка принята за кодировщик");
        if (Classify("something_new").Kind != StreamEncoderKind.Unknown)
            problems.Add("незнакомый кодировщик угадан");
        if (FromBasicIni(["[Output]", "Mode=Simple", "[SimpleOutput]", "StreamEncoder=jim_nvenc", "[AdvOut]", "Encoder=obs_x264"]).Kind != StreamEncoderKind.Hardware)
            problems.Add("простой режим OBS");
        if (FromBasicIni(["[Output]", "Mode=Advanced", "[SimpleOutput]", "StreamEncoder=jim_nvenc", "[AdvOut]", "Encoder=obs_x264"]).Kind != StreamEncoderKind.Software)
            problems.Add("расширенный режим OBS");
        if (FromBasicIni(["[SimpleOutput]", "VBitrate=6000", "[AdvOut]", "Encoder=jim_nvenc"]).Kind != StreamEncoderKind.Hardware)
            problems.Add("запасная секция basic.ini");
        if (FromMeasurement(14, 3).Kind != StreamEncoderKind.Hardware)
            problems.Add("занятый блок кодирования видеокарты не признан аппаратным кодировщиком");
        if (FromMeasurement(0, 40).Kind != StreamEncoderKind.Software)
            problems.Add("кодирование на процессоре не распознано замером");
        if (FromMeasurement(0, 1).Kind != StreamEncoderKind.Unknown)
            problems.Add("простаивающая программа получила вердикт по кодировщику");
        if (FromMeasurement(double.NaN, 40).Kind != StreamEncoderKind.Unknown)
            problems.Add("нечисловой замер принят за ответ");
        if (FromMeasurement(30, 60).Kind != StreamEncoderKind.Hardware)
            problems.Add("при занятом блоке кодирования вердикт ушёл к процессору");
        if (new StreamEncoder(StreamEncoderKind.Hardware, "").DisplayName.Contains('('))
            problems.Add("подпись кодировщика без имени содержит пустые скобки");
        return problems;
    }
}
