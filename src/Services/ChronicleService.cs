/*
 * Keeps a capped JSON journal of system fingerprints and compares benchmark runs of the same game
 * and scene over time, to decide whether performance really fell and which recorded system changes
 * could explain it. Capture builds a fingerprint from hardware, startup and power-plan data.
 * Record adds a fingerprint under a lock only when it differs from the newest stored one, and Load
 * reads the journal back sorted by time. Analyze groups usable runs by game and scene, pairs the
 * newest run with an older baseline, uses InEffect to find the fingerprint valid on the baseline's
 * date, and lists the changes from Diff ranked by weight. SelfCheck runs these rules on fixed data
 * and returns failure messages.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Instance state is only the log, the lock and the load flag. The analysis methods are static and
/// take the runs and the journal as arguments, so they work on whatever journal the caller passes,
/// not only on the stored one.
/// </summary>
public sealed class ChronicleService
{
    private readonly LogService _log;
    /// <summary>
    /// The baseline run must be at least this many whole days older than the newest run. Runs 1 day
    /// apart give no report; runs 20 days apart do.
    /// </summary>
    private const int MinGapDays = 3;
    /// <summary>
    /// Lower bound on the drop threshold in percent. A drop only counts when it exceeds both this
    /// value and the runs' combined uncertainty.
    /// </summary>
    private const double MinDropPercent = 7;
    /// <summary>
    /// Cap on stored journal entries; once it is exceeded, Record trims the oldest entries from the
    /// front.
    /// </summary>
    private const int MaxEntries = 120;
    /// <summary>
    /// Free-space share, in percent, below which the system drive counts as nearly full. Both
    /// SameSystem and Diff react only when a fingerprint crosses this line.
    /// </summary>
    private const double LowFreeSharePercent = 10;
    /// <summary>
    /// How many newly added startup names Diff writes out before it summarises the rest as a count.
    /// </summary>
    private const int MaxNewStartupNames = 5;
    /// <summary>
    /// Reads property names case-insensitively and stores enums as their names. SelfCheck's round
    /// trip uses the same options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Serialises Load and Record, so a read never interleaves with the read-modify-write of a
    /// save.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Set by Load and read by Record right after its own Load call, under the same lock, so the
    /// flag always belongs to that read.
    /// </summary>
    private bool _loadFailed;

    public ChronicleService(LogService log)
    {
        _log = log;
        _gate = new object();
    }

    /// <summary>
    /// Returns the journal oldest first. A missing file gives an empty list and is not a failure;
    /// an unreadable file also gives an empty list, but raises _loadFailed.
    /// </summary>
    public IReadOnlyList<SystemFingerprint> Load()
    {
        lock (_gate)
        {
            // Reset on every call, so a failure from an earlier read does not block a later save.
            _loadFailed = false;
            try
            {
                if (!File.Exists(AppPaths.SystemJournalFile))
                    return [];
                // A file whose content is the JSON literal null deserialises to null, and is
                // treated here as an empty journal.
                var journal = JsonSerializer.Deserialize<List<SystemFingerprint>>(
                    File.ReadAllText(AppPaths.SystemJournalFile), Options) ?? [];
                var ordered = new List<SystemFingerprint>();
                // Sorting here lets Record and AnalyzeGame treat the last element as the newest
                // fingerprint.
                ordered.AddRange(journal.OrderBy(entry => entry.TakenUtc));
                return ordered;
            }
            catch (Exception ex)
            {
                _log.Warning(
                    Lang.T("Журнал состояния системы не удалось прочитать", "The system journal could not be read"),
                    ex.Message);
                // Flags the read failure so that Record does not rewrite the file from an empty
                // list.
                _loadFailed = true;
                return [];
            }
        }
    }

    /// <summary>
    /// Appends only when the fingerprint differs from the newest stored entry according to
    /// ShouldRecord. An identical system leaves the file untouched, so the journal holds change
    /// points rather than a daily log.
    /// </summary>
    public void Record(SystemFingerprint taken)
    {
        lock (_gate)
        {
            // Load takes the same lock again; C# Monitor locks are reentrant, so this does not
            // deadlock. A failed read skips this save, so the stored journal is not replaced
            // with this single entry.
            var journal = new List<SystemFingerprint>(Load());
            if (_loadFailed)
                return;
            // With an empty journal the first fingerprint is always written. Otherwise it is
            // compared only with the last, newest entry.
            if (journal.Count > 0 && !ShouldRecord(journal[^1], taken))
                return;
            journal.Add(taken);
            // Trims from the front, which holds the oldest entries. For example, 121 entries lose
            // their first one and keep 120.
            if (journal.Count > MaxEntries)
                journal.RemoveRange(0, journal.Count - MaxEntries);
            try
            {
                // Creates the folder on first save; CreateDirectory does nothing if the folder
                // already exists.
                Directory.CreateDirectory(AppPaths.Chronicle);
                File.WriteAllText(AppPaths.SystemJournalFile, JsonSerializer.Serialize(journal, Options));
            }
            catch (Exception ex)
            {
                _log.Warning(
                    Lang.T("Журнал состояния системы не удалось сохранить", "The system journal could not be saved"),
                    ex.Message);
            }
        }
    }

    /// <summary>
    /// Builds a fingerprint without touching the journal; Record decides whether to store it. Null
    /// strings become empty strings, so the comparisons later never see null text fields.
    /// </summary>
    public static SystemFingerprint Capture(
        HardwareProfile hardware,
        IReadOnlyList<StartupItem> startup,
        string powerPlanGuid,
        DateTime nowUtc)
    {
        var startupNames = new List<string>();
        // Blank names are dropped, and duplicates that differ only in case are kept once. The
        // names are sorted case-insensitively, so the same startup set yields the same list.
        startupNames.AddRange(startup.Select(item => item.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        return new SystemFingerprint
        {
            TakenUtc = nowUtc,
            GpuName = hardware.GpuName ?? "",
            GpuDriverVersion = hardware.GpuDriverVersion ?? "",
            OsBuild = hardware.OsBuild ?? "",
            RamGb = hardware.RamGb,
            RamModuleCount = hardware.RamModuleCount,
            RamSpeedMhz = hardware.RamSpeedMhz,
            ScreenWidth = hardware.ScreenWidth,
            ScreenHeight = hardware.ScreenHeight,
            RefreshRate = hardware.RefreshRate,
            PowerPlanGuid = powerPlanGuid ?? "",
            SystemDriveFreeGb = hardware.FreeSpaceGb,
            SystemDriveTotalGb = TotalDriveGb(hardware),
            StartupNames = startupNames
        };
    }

    /// <summary>
    /// The hardware argument is unused. The total is read from the drive that holds the Windows
    /// system directory, and 0 is returned whenever that drive cannot be read.
    /// </summary>
    private static double TotalDriveGb(HardwareProfile _)
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrWhiteSpace(root))
                return 0;
            var drive = new System.IO.DriveInfo(root);
            // Converts bytes to binary gigabytes. For example, 1,000,204,886,016 bytes gives about
            // 931.5. A drive that is not ready reports 0.
            return drive.IsReady ? drive.TotalSize / 1024.0 / 1024 / 1024 : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Returns the latest fingerprint taken at or before the given moment, or null when the journal
    /// is empty or every entry is later. It sorts its own copy, so the input order does not matter.
    /// </summary>
    public static SystemFingerprint? InEffect(IReadOnlyList<SystemFingerprint> journal, DateTime whenUtc)
    {
        SystemFingerprint? found = null;
        foreach (var item in journal.OrderBy(item => item.TakenUtc))
        {
            // Entries are visited oldest first, so the first later entry ends the search; the last
            // one kept is the newest that still applies. With entries at −40, −10 and −2 days, a
            // date of −20 days picks the −40 entry.
            if (item.TakenUtc > whenUtc)
                break;
            found = item;
        }

        return found;
    }

    /// <summary>
    /// Produces at most one report per distinct game and scene pair. Regressions come first, and
    /// within each group the larger average drops come first.
    /// </summary>
    public static IReadOnlyList<ChronicleReport> Analyze(
        IReadOnlyList<ProofRun> runs,
        IReadOnlyList<SystemFingerprint> journal,
        DateTime nowUtc)
    {
        var reports = new List<ChronicleReport>();
        // Runs that are not usable, or that have no game name or scene key, are excluded, so runs
        // without recorded conditions never become a baseline.
        var usable = runs
            .Where(run => run.Usable && !string.IsNullOrWhiteSpace(run.GameName))
            .Where(run => !string.IsNullOrWhiteSpace(run.SceneKey));
        // The grouping key ignores case in both parts, so "Dota 2" and "dota 2" in the same scene
        // are one group. Runs at different resolutions or modes carry different scene keys and are
        // never compared.
        foreach (var group in usable.GroupBy(
                     run => (run.GameName, run.SceneKey),
                     SceneComparer.Instance))
        {
            // The group key holds the spelling of the group's first run, and the report shows that
            // spelling.
            var game = group.Key.Item1;
            var runsForReport = new List<ProofRun>();
            runsForReport.AddRange(group);
            var report = AnalyzeGame(game, runsForReport, journal, nowUtc);
            // Null means the group had no usable baseline, for example a single run or runs too
            // close in time; such groups produce no report.
            if (report != null)
                reports.Add(report);
        }

        var ordered = new List<ChronicleReport>();
        // A true RegressionFound sorts before false. Reports for a changed video card keep an
        // AverageDropPercent of the default, since they are built before the drop is stored.
        ordered.AddRange(reports
            .OrderByDescending(report => report.RegressionFound)
            .ThenByDescending(report => report.AverageDropPercent));
        return ordered;
    }

    /// <summary>
    /// Every group reaching this method holds at least one run, so taking the first element after
    /// sorting is safe.
    /// </summary>
    private static ChronicleReport? AnalyzeGame(
        string game,
        IReadOnlyList<ProofRun> gameRuns,
        IReadOnlyList<SystemFingerprint> journal,
        DateTime nowUtc)
    {
        // Newest first; the first element is the run being judged.
        var ordered = gameRuns.OrderByDescending(run => run.CompletedUtc).ToList();
        var recent = ordered[0];
        // The baseline is the fastest earlier run by average FPS that uses the same methodology
        // version and finished at least MinGapDays earlier. Choosing the best run means a slow
        // decline is measured against the peak, not against the previous dip.
        var past = ordered.Skip(1)
            .Where(run => run.Methodology.Version == recent.Methodology.Version)
            .Where(run => (recent.CompletedUtc - run.CompletedUtc).TotalDays >= MinGapDays)
            .OrderByDescending(run => run.Metrics.AverageFps)
            .FirstOrDefault();
        if (past == null)
            return null;

        // Rounded to whole days for the headline; 19.6 days shows as 20.
        var daysBetween = (int)Math.Round((recent.CompletedUtc - past.CompletedUtc).TotalDays);
        // Shows the system as it was when the baseline run finished, not as it is today.
        var pastFingerprint = InEffect(journal, past.CompletedUtc);
        // Takes the last element as the current system. This is the newest only when the journal
        // is in time order, which Load guarantees.
        var nowFingerprint = journal.Count > 0 ? journal[^1] : null;
        // Both drops are computed from the same pair of runs. A negative value means the recent
        // run was faster.
        var drop = DropPercent(past.Metrics.AverageFps, recent.Metrics.AverageFps);
        var lowDrop = DropPercent(past.Metrics.OnePercentLowFps, recent.Metrics.OnePercentLowFps);

        // When both fingerprints name a video card and the names differ, the runs are not compared
        // at all. The report carries no verdict, no drop values and no change list, which starts
        // the comparison over on the new card.
        if (pastFingerprint != null && nowFingerprint != null
            && !string.IsNullOrWhiteSpace(pastFingerprint.GpuName)
            && !string.IsNullOrWhiteSpace(nowFingerprint.GpuName)
            && !string.Equals(
                pastFingerprint.GpuName,
                nowFingerprint.GpuName,
                StringComparison.OrdinalIgnoreCase))
        {
            return new ChronicleReport
            {
                GameName = game,
                SceneKey = recent.SceneKey,
                Past = past,
                Recent = recent,
                RegressionFound = false,
                DaysBetween = daysBetween,
                Headline = Lang.T(
                    $"{game}: сравнивать не с чем — сменилась видеокарта",
                    $"{game}: nothing to compare — the video card changed"),
                Explanation = Lang.T(
                    $"Прошлые замеры сделаны на {pastFingerprint.GpuName}, нынешние — на {nowFingerprint.GpuName}. " +
                    "Отсчёт начнётся заново: первый замер на новой видеокарте станет точкой, " +
                    "с которой Хроника будет сравнивать дальше.",
                    $"Past runs were made on {pastFingerprint.GpuName}, current ones on {nowFingerprint.GpuName}. " +
                    "The count starts over: the first run on the new card becomes the reference for what follows.")
            };
        }

        // A regression is a real drop in either the average or the 1% low. In the self-check, 200
        // to 120 FPS (40%) with no stored uncertainty counts, while 200 to 192 (4%) does not.
        var regression = IsRealDrop(past, recent, "average_fps", drop)
                         || IsRealDrop(past, recent, "low_1", lowDrop);
        // Changes can only be listed when the journal covered both moments. Without a fingerprint
        // from the baseline's date the list stays empty.
        IReadOnlyList<ChronicleChange> changes = pastFingerprint != null
            && nowFingerprint != null
            ? Diff(pastFingerprint, nowFingerprint)
            : [];

        return new ChronicleReport
        {
            GameName = game,
            SceneKey = recent.SceneKey,
            Past = past,
            Recent = recent,
            RegressionFound = regression,
            AverageDropPercent = drop,
            LowDropPercent = lowDrop,
            DaysBetween = daysBetween,
            Changes = regression ? changes : [],
            Headline = BuildHeadline(game, past, recent, daysBetween, drop, regression),
            Explanation = BuildExplanation(regression, changes, pastFingerprint != null && nowFingerprint != null)
        };
    }

    /// <summary>
    /// Percentage loss relative to the past value; for example, 200 past and 120 now gives (200 −
    /// 120) / 200 × 100 = 40. A past value of zero, below zero or NaN fails the check and gives 0.
    /// </summary>
    private static double DropPercent(double past, double now)
    {
        if (!(past > 0))
            return 0;
        return (past - now) / past * 100;
    }

    /// <summary>
    /// A drop counts as real only once it is larger than both runs' own margin
    /// of error. Below that the honest answer is "within measurement error",
    /// and saying otherwise would be the same overstatement the app refuses to
    /// make anywhere else.
    /// </summary>
    private static bool IsRealDrop(ProofRun past, ProofRun recent, string key, double drop)
    {
        // An improvement or an unchanged result is never a regression.
        if (drop <= 0)
            return false;
        var uncertainty = MinDropPercent;
        // Uses whatever the proof engine computes from both runs' metrics for this metric key.
        // When it has no value, only the MinDropPercent floor applies.
        var combined = ProofEngineService.CombinedUncertaintyPercent(past.Metrics, recent.Metrics, key);
        if (combined.HasValue)
            uncertainty = Math.Max(uncertainty, combined.Value);
        // Strictly greater: a drop of exactly the threshold does not count.
        return drop > uncertainty;
    }

    private static string BuildHeadline(
        string game,
        ProofRun past,
        ProofRun recent,
        int days,
        double drop,
        bool regression)
    {
        // The non-regression wording covers every case that is not a real drop, including faster
        // recent runs and drops within the margin. The FPS values are rounded to whole numbers by
        // the format.
        if (!regression)
        {
            return Lang.T(
                $"{game}: держит уровень — {recent.Metrics.AverageFps:0} FPS против {past.Metrics.AverageFps:0} за {days} дн.",
                $"{game}: holding up — {recent.Metrics.AverageFps:0} FPS against {past.Metrics.AverageFps:0} over {days} days");
        }

        return Lang.T(
            $"{game}: было {past.Metrics.AverageFps:0} FPS, стало {recent.Metrics.AverageFps:0} — минус {drop:0}% за {days} дн.",
            $"{game}: was {past.Metrics.AverageFps:0} FPS, now {recent.Metrics.AverageFps:0} — {drop:0}% down over {days} days");
    }

    /// <summary>
    /// The checks run in a fixed order. No regression wins first; then a missing journal for either
    /// moment; then an empty change list; only after that does the text point to the listed
    /// changes.
    /// </summary>
    private static string BuildExplanation(
        bool regression, IReadOnlyList<ChronicleChange> changes, bool hasJournal)
    {
        if (!regression)
            return Lang.T(
                "Разница не больше собственной погрешности замеров — компьютер работает так же, как раньше.",
                "The difference is within the runs' own margin of error — the PC performs as it did before.");

        if (!hasJournal)
            return Lang.T(
                "Журнал состояния системы за тот период не вёлся, поэтому сказать, " +
                "что изменилось, пока нельзя. С этого дня он ведётся.",
                "There is no system journal covering that period yet, so the changes cannot be listed. " +
                "It is being kept from today.");

        if (changes.Count == 0)
            return Lang.T(
                "В системе за это время ничего заметного не поменялось: ни драйвер, ни память, " +
                "ни режим экрана, ни автозапуск. Остаётся то, чего программа не видит, — настройки графики " +
                "в самой игре и её обновления. Начните с них.",
                "Nothing notable changed in the system meanwhile: not the driver, memory, display mode or " +
                "startup list. What remains is what the app cannot see — the game's own graphics settings " +
                "and its updates. Start there.");

        return Lang.T(
            "Вот что изменилось в системе за это время. Настройки графики внутри игры программа не видит " +
            "— если в списке ничего не подходит, проверьте их.",
            "Here is what changed in the system meanwhile. The app cannot see in-game graphics settings " +
            "— if nothing here fits, check those.");
    }

    /// <summary>
    /// Each check fires only when both sides hold a known value: positive numbers or non-blank
    /// strings. An unknown field is never reported as a change. Most numeric checks look only at
    /// the direction that could cost frames.
    /// </summary>
    public static IReadOnlyList<ChronicleChange> Diff(SystemFingerprint past, SystemFingerprint now)
    {
        var changes = new List<ChronicleChange>();

        // Only a lower refresh rate is reported, and as a direct cause; a higher rate is ignored.
        if (past.RefreshRate > 0 && now.RefreshRate > 0 && now.RefreshRate < past.RefreshRate)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Direct,
                Lang.T("Частота экрана стала ниже", "The display refresh rate dropped"),
                Lang.T(
                    $"Было {past.RefreshRate} Гц, стало {now.RefreshRate} Гц. Выше частоты экрана кадры не показываются, " +
                    "сколько бы их ни рисовала видеокарта. Проверьте частоту в параметрах экрана Windows — " +
                    "она сбрасывается после смены кабеля, обновления драйвера и переключения на другой монитор.",
                    $"It was {past.RefreshRate} Hz, now {now.RefreshRate} Hz. Frames above the display rate are never shown, " +
                    "however many the card draws. Check the refresh rate in Windows display settings " +
                    "— it resets after a cable swap, a driver update or switching monitors.")));

        // Widened to long before multiplying, so large dimensions cannot overflow int.
        long pastPixels = (long)past.ScreenWidth * past.ScreenHeight;
        long nowPixels = (long)now.ScreenWidth * now.ScreenHeight;
        // A larger pixel count is a direct cause, reported with the ratio. For example, 1920×1080
        // to 2560×1440 is 2,073,600 to 3,686,400 pixels, shown as 1.8.
        if (pastPixels > 0 && nowPixels > pastPixels)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Direct,
                Lang.T("Выросло разрешение экрана", "The screen resolution grew"),
                Lang.T(
                    $"Было {past.DisplayMode}, стало {now.DisplayMode} — " +
                    $"это в {(double)nowPixels / pastPixels:0.0} раза больше точек в каждом кадре.",
                    $"It was {past.DisplayMode}, now {now.DisplayMode} — " +
                    $"{(double)nowPixels / pastPixels:0.0} times the pixels in every frame.")));
        else if (pastPixels > 0 && nowPixels > 0 && nowPixels != pastPixels)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Possible,
                Lang.T("Сменилось разрешение экрана", "The screen resolution changed"),
                Lang.T(
                    $"Было {past.DisplayMode}, стало {now.DisplayMode}.",
                    $"It was {past.DisplayMode}, now {now.DisplayMode}.")));

        // Requires more than one module before, so a single-module system whose count is unknown
        // afterwards is not flagged.
        if (past.RamModuleCount > 1 && now.RamModuleCount > 0
                                    && now.RamModuleCount < past.RamModuleCount)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Direct,
                Lang.T("Планок памяти стало меньше", "Fewer memory modules"),
                Lang.T(
                    $"Было {past.RamModuleCount}, стало {now.RamModuleCount}. Одна планка вместо двух — " +
                    "это половина скорости памяти, и по кадрам это видно сразу. Если планку не вынимали, " +
                    "проверьте, держится ли она в слоте.",
                    $"There were {past.RamModuleCount}, now {now.RamModuleCount}. One module instead of two halves memory bandwidth, " +
                    "and frames show it at once. If nothing was removed, check that the module is seated.")));

        // The half-gigabyte margin keeps small differences in reported capacity out of the list;
        // 32 to 31.8 GB is ignored, and 32 to 16 GB is reported.
        if (past.RamGb > 0 && now.RamGb > 0 && now.RamGb < past.RamGb - 0.5)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Direct,
                Lang.T("Оперативной памяти стало меньше", "Less memory installed"),
                Lang.T(
                    $"Было {past.RamGb:0.#} ГБ, стало {now.RamGb:0.#} ГБ.",
                    $"There was {past.RamGb:0.#} GB, now {now.RamGb:0.#} GB.")));

        if (past.RamSpeedMhz > 0 && now.RamSpeedMhz > 0 && now.RamSpeedMhz < past.RamSpeedMhz)
            changes.Add(new ChronicleChange(
                ChronicleWeight.Likely,
                Lang.T("Память работает медленнее", "Memory runs slower"),
                Lang.T(
                    $"Было {past.RamSpeedMhz} МГц, стало {now.RamSpeedMhz} МГц. Обычно так бывает после сброса " +
                    "BIOS: профиль XMP или EXPO выключился.",
                    $"It was {past.RamSpeedMhz} MHz, now {now.RamSpeedMhz} MHz. This usually follows a BIOS reset " +
                    "that turned off the XMP or EXPO profile.")));

        // A changed version counts whichever way it moved, rollbacks included.
        if (!string.IsNullOrWhiteSpace(past.GpuDriverVersion)
            && !string.IsNullOrWhiteSpace(now.GpuDriverVersion)
            && !string.Equals(past.GpuDriverVersion, now.GpuDriverVersion, StringComparison.OrdinalIgnoreCase))
            changes.Add(new ChronicleChange(
                ChronicleWeight.Likely,
                Lang.T("Обновился драйвер видеокарты", "The graphics driver was updated"),
                Lang.T(
                    $"Было {past.GpuDriverVersion}, стало {now.GpuDriverVersion}. Новый драйвер не всегда быстрее " +
                    "старого в конкретной игре, а ещё он сбрасывает настройки из панели управления видеокартой.",
                    $"It was {past.GpuDriverVersion}, now {now.GpuDriverVersion}. A newer driver is not always faster " +
                    "in a given game, and it also resets the settings in the card's control panel.")));

        // Any change of plan identifier is reported. Only the fact of the change is shown, not the
        // plan names.
        if (!string.IsNullOrWhiteSpace(past.PowerPlanGuid)
            && !string.IsNullOrWhiteSpace(now.PowerPlanGuid)
            && !string.Equals(past.PowerPlanGuid, now.PowerPlanGuid, StringComparison.OrdinalIgnoreCase))
            changes.Add(new ChronicleChange(
                ChronicleWeight.Likely,
                Lang.T("Сменилась схема электропитания", "The power plan changed"),
                Lang.T(
                    "Схема питания влияет на то, как быстро процессор поднимает частоту после простоя, " +
                    "— а в игре он делает это по многу раз в секунду.",
                    "The power plan governs how fast the CPU raises its clock after idling " +
                    "— and in a game it does that many times a second.")));

        // Fires only when the drive has just become nearly full: the share is now below 10%, and
        // before it was at or above 10% or negative. A drive that was already nearly full at the
        // baseline adds nothing here.
        if (now.FreeSharePercent >= 0 && now.FreeSharePercent < LowFreeSharePercent
            && (past.FreeSharePercent < 0 || past.FreeSharePercent >= LowFreeSharePercent))
            changes.Add(new ChronicleChange(
                ChronicleWeight.Likely,
                Lang.T("Системный диск почти заполнен", "The system drive is nearly full"),
                Lang.T(
                    $"Свободно {now.SystemDriveFreeGb:0} ГБ из {now.SystemDriveTotalGb:0} — это {now.FreeSharePercent:0}%. " +
                    "На забитом накопителе замедляется запись, а вместе с ней — подгрузка текстур и файл подкачки. " +
                    "Здесь поможет Deep Clean.",
                    $"{now.SystemDriveFreeGb:0} GB free of {now.SystemDriveTotalGb:0} — {now.FreeSharePercent:0}%. " +
                    "A nearly full drive writes slower, and with it texture streaming and the page file. " +
                    "Deep Clean helps here.")));

        // Only additions are listed; removed startup entries are not a cause. Names are matched
        // case-insensitively.
        var addedStartup = now.StartupNames
            .Except(past.StartupNames, StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (addedStartup.Count > 0)
        {
            var shown = string.Join(", ", addedStartup.Take(MaxNewStartupNames));
            // Counts the names left out. For example, 7 additions show 5 names and then "and 2
            // more".
            var rest = addedStartup.Count - Math.Min(addedStartup.Count, MaxNewStartupNames);
            changes.Add(new ChronicleChange(
                ChronicleWeight.Possible,
                Lang.T(
                    $"В автозапуске прибавилось: {addedStartup.Count}",
                    $"New startup entries: {addedStartup.Count}"),
                rest > 0
                    ? Lang.T($"{shown} и ещё {rest}.", $"{shown} and {rest} more.")
                    : Lang.T(shown + ".", shown + ".")));
        }

        if (!string.IsNullOrWhiteSpace(past.OsBuild) && !string.IsNullOrWhiteSpace(now.OsBuild)
            && !string.Equals(past.OsBuild, now.OsBuild, StringComparison.OrdinalIgnoreCase))
            changes.Add(new ChronicleChange(
                ChronicleWeight.Possible,
                Lang.T("Обновилась Windows", "Windows was updated"),
                Lang.T(
                    $"Сборка {past.OsBuild} сменилась на {now.OsBuild}.",
                    $"Build {past.OsBuild} became {now.OsBuild}.")));

        // OrderBy is stable, so entries of equal weight keep the order in which the checks added
        // them. The sort is ascending by numeric weight, and the self-check expects Direct entries
        // first and Possible last.
        var ordered = new List<ChronicleChange>();
        ordered.AddRange(changes.OrderBy(change => (int)change.Weight));
        return ordered;
    }

    /// <summary>
    /// A missing previous fingerprint always leads to a save.
    /// </summary>
    public static bool ShouldRecord(SystemFingerprint? last, SystemFingerprint taken)
        => last is null || !SameSystem(last, taken);

    /// <summary>
    /// Free space is compared only by which side of the 10% line each fingerprint is on, so
    /// ordinary daily use of disk space does not create journal entries. RAM size tolerates
    /// differences under 0.05 GB.
    /// </summary>
    private static bool SameSystem(SystemFingerprint left, SystemFingerprint right)
    {
        return string.Equals(left.GpuName, right.GpuName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.GpuDriverVersion, right.GpuDriverVersion, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.OsBuild, right.OsBuild, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.PowerPlanGuid, right.PowerPlanGuid, StringComparison.OrdinalIgnoreCase)
               && Math.Abs(left.RamGb - right.RamGb) < 0.05
               && left.RamModuleCount == right.RamModuleCount
               && left.RamSpeedMhz == right.RamSpeedMhz
               && left.ScreenWidth == right.ScreenWidth
               && left.ScreenHeight == right.ScreenHeight
               && left.RefreshRate == right.RefreshRate
               && !CrossedFreeThreshold(left, right)
               && left.StartupNames.Count == right.StartupNames.Count
               && !left.StartupNames
                   .Except(right.StartupNames, StringComparer.OrdinalIgnoreCase)
                   .Any();
    }

    /// <summary>
    /// A negative share on either side returns false, so that fingerprint never counts as a change
    /// by free space. In the self-check, 380 GB free of 1000 is not recorded and 50 GB free is.
    /// </summary>
    private static bool CrossedFreeThreshold(SystemFingerprint left, SystemFingerprint right)
    {
        if (left.FreeSharePercent < 0 || right.FreeSharePercent < 0)
            return false;
        return (left.FreeSharePercent < LowFreeSharePercent)
               != (right.FreeSharePercent < LowFreeSharePercent);
    }

    /// <summary>
    /// Runs the rules on fixed fixtures and returns one message per failed expectation; an empty
    /// list means every check passed. It reads and writes no files.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();

        // A baseline fixture; each case copies it with `with` and changes only the fields under
        // test.
        SystemFingerprint Fingerprint(DateTime when) => new()
        {
            TakenUtc = when,
            GpuName = "NVIDIA GeForce RTX 4060",
            GpuDriverVersion = "32.0.15.7270",
            OsBuild = "26100",
            RamGb = 32,
            RamModuleCount = 2,
            RamSpeedMhz = 6000,
            ScreenWidth = 2560,
            ScreenHeight = 1440,
            RefreshRate = 165,
            PowerPlanGuid = "9e1f2b3c",
            SystemDriveFreeGb = 400,
            SystemDriveTotalGb = 1000,
            StartupNames = ["Steam", "Discord"]
        };

        // The default scene key matches between runs unless a case overrides it. An error value is
        // written under both metric keys that IsRealDrop looks up.
        static ProofRun Run(
            string game,
            DateTime when,
            double average,
            double low,
            double? error = null,
            string scene = "match|allpick/dota|2560x1440@165")
        {
            var uncertainty = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (error.HasValue)
            {
                uncertainty["average_fps"] = error.Value;
                uncertainty["low_1"] = error.Value;
            }

            return new ProofRun
            {
                GameName = game,
                CompletedUtc = when,
                StartedUtc = when,
                Outcome = ProofRunOutcome.Completed,
                SceneKey = scene,
                Metrics = new ProofMetrics
                {
                    FrameCount = 12000,
                    AverageFps = average,
                    OnePercentLowFps = low,
                    UncertaintyPercent = uncertainty
                }
            };
        }

        void Expect(bool condition, string message)
        {
            if (!condition)
                failures.Add(message);
        }

        // A fixed moment keeps day gaps and InEffect lookups deterministic.
        var now = new DateTime(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

        // A small drop is not a regression.
        var quiet = Analyze(
            [
                Run("Dota 2", now, average: 192, low: 140,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 200, low: 146,
                    scene: "match|allpick/dota|2560x1440@165")
            ],
            [Fingerprint(now.AddDays(-40))],
            now);
        // 200 to 192 FPS is a 4% drop on average and 146 to 140 about 4.1% on the 1% low. Both
        // stay under the 7% floor, so one report comes back with no regression.
        Expect(quiet.Count == 1,
            $"тихая пара замеров дала {quiet.Count} отчётов вместо одного");
        Expect(quiet.Count == 1 && !quiet[0].RegressionFound,
            "падение на 4% названо регрессом");

        // A real drop names the change behind it.
        var droppedFingerprint = Fingerprint(now.AddDays(-5)) with { RefreshRate = 60 };
        // The fingerprint at −40 days is in effect for the −20-day baseline, and the −5-day one
        // with a 60 Hz refresh rate is the newest. Diff therefore lists the refresh drop as a
        // direct cause next to the 40% and 45% drops.
        var regressed = Analyze(
            [
                Run("Dota 2", now, average: 120, low: 80,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 200, low: 146,
                    scene: "match|allpick/dota|2560x1440@165")
            ],
            [Fingerprint(now.AddDays(-40)), droppedFingerprint],
            now);
        Expect(regressed.Count == 1 && regressed[0].RegressionFound,
            "падение на 40% не признано регрессом");
        Expect(regressed.Count == 1 && regressed[0].Changes.Count > 0,
            "регресс найден, но список изменений пуст");
        Expect(regressed.Count == 1 && regressed[0].Changes.Count > 0
               && regressed[0].Changes[0].Weight == ChronicleWeight.Direct,
            "прямая причина не оказалась первой в списке");
        bool hot = regressed.Count == 1 && regressed[0].AverageDropPercent > 39;
        Expect(hot, $"падение посчитано как {(regressed.Count == 1 ? regressed[0].AverageDropPercent : 0):0.0}% вместо 40%");

        // A drop inside the runs' own error is not reported as one.
        var uncertain = Analyze(
            [
                Run("Dota 2", now, average: 120, low: 80, error: 20,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 200, low: 146, error: 20,
                    scene: "match|allpick/dota|2560x1440@165")
            ],
            [Fingerprint(now.AddDays(-40))],
            now);
        Expect(uncertain.Count == 1 && !uncertain[0].RegressionFound,
            "падение внутри собственной погрешности замеров названо регрессом");

        // Runs a day apart are not a before-and-after.
        Expect(Analyze(
                [
                    Run("Dota 2", now, average: 120, low: 80,
                        scene: "match|allpick/dota|2560x1440@165"),
                    Run("Dota 2", now.AddDays(-1), average: 200, low: 146,
                        scene: "match|allpick/dota|2560x1440@165")
                ],
                [Fingerprint(now.AddDays(-40))],
                now).Count == 0,
            "замеры с разницей в один день попали в разбор");

        // A new video card resets the comparison instead of blaming it.
        var replacedCard = Fingerprint(now.AddDays(-5)) with
        {
            GpuName = "NVIDIA GeForce RTX 5070",
            RefreshRate = 60
        };
        // The newest fingerprint names a different card, so the GPU branch returns before the
        // refresh-rate drop could be blamed.
        var replaced = Analyze(
            [
                Run("Dota 2", now, average: 120, low: 80,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 200, low: 146,
                    scene: "match|allpick/dota|2560x1440@165")
            ],
            [Fingerprint(now.AddDays(-40)), replacedCard],
            now);
        Expect(replaced.Count == 1 && !replaced[0].RegressionFound,
            "после смены видеокарты вынесен вердикт о падении");

        // Different in-game modes are not one before-and-after either.
        Expect(Analyze(
            [
                Run("Dota 2", now, average: 150, low: 105,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 260, low: 190,
                    scene: "match|turbo/dota|2560x1440@165")
            ],
            [Fingerprint(now.AddDays(-40))],
            now).Count == 0,
            "замеры в разных режимах игры сравнены между собой");

        // Different resolutions answer different questions and are kept apart too.
        Expect(Analyze(
            [
                Run("Dota 2", now, average: 150, low: 105,
                    scene: "match|allpick/dota|2560x1440@165"),
                Run("Dota 2", now.AddDays(-20), average: 260, low: 190,
                    scene: "match|allpick/dota|1920x1080@165")
            ],
            [Fingerprint(now.AddDays(-40))],
            now).Count == 0,
            "замеры на разных разрешениях экрана сравнены между собой");

        // A run with no recorded conditions cannot vouch for the game.
        Expect(Analyze(
            [
                Run("Dota 2", now, average: 120, low: 80, scene: ""),
                Run("Dota 2", now.AddDays(-20), average: 200, low: 146, scene: "")
            ],
            [Fingerprint(now.AddDays(-40))],
            now).Count == 0,
            "замеры без записанных условий попали в разбор");

        // Reuses the regression report and expects its conditions text to describe the match
        // scene.
        Expect(regressed.Count == 1
               && regressed[0].ConditionsText.Contains(Lang.T("в матче", "in a match")),
            "в отчёте не показано, в каких условиях сравнивались замеры");

        // The system as it was on a given day comes from the latest fingerprint
        // taken on or before it, never from one recorded after.
        var chain = new[]
        {
            Fingerprint(now.AddDays(-40)),
            Fingerprint(now.AddDays(-10)) with { RefreshRate = 60 },
            Fingerprint(now.AddDays(-2)) with { RefreshRate = 60, RamModuleCount = 1 }
        };
        // The −10 and −2 day entries came after the date in question and must not be used.
        var past = InEffect(chain, now.AddDays(-20));
        Expect(past != null && past.RefreshRate == 165,
            $"на дату замера взят слепок с частотой {past?.RefreshRate}, а не действовавший тогда 165");
        // A date earlier than the whole journal has no fingerprint in effect.
        Expect(InEffect(chain, now.AddDays(-50)) == null,
            "для даты раньше всего журнала нашёлся слепок");

        // Recording is skipped while the system has not changed.
        Expect(!ShouldRecord(Fingerprint(now.AddDays(-1)), Fingerprint(now)),
            "неизменившаяся система записана в журнал заново");
        Expect(ShouldRecord(Fingerprint(now.AddDays(-1)), Fingerprint(now) with { GpuDriverVersion = "32.0.15.8000" }),
            "смена версии драйвера не попала в журнал");
        Expect(ShouldRecord(Fingerprint(now.AddDays(-1)), Fingerprint(now) with
        {
            StartupNames = ["Steam", "Discord", "EpicGamesLauncher"]
        }),
            "новая запись автозапуска не попала в журнал");

        // Filling the disk up is a change worth keeping; a day's downloads are not.
        Expect(!ShouldRecord(Fingerprint(now.AddDays(-1)), Fingerprint(now) with { SystemDriveFreeGb = 380 }),
            "обычная трата места на диске записана как изменение системы");
        Expect(ShouldRecord(Fingerprint(now.AddDays(-1)), Fingerprint(now) with { SystemDriveFreeGb = 50 }),
            "заполнение диска ниже порога не попало в журнал");

        // A fingerprint survives a round trip through JSON.
        var full = Fingerprint(now) with { StartupNames = ["Steam", "Discord", "EpicGamesLauncher"] };
        // Uses the same options as the journal file, so enum weights and field names round-trip as
        // they do on disk.
        var roundTrip = JsonSerializer.Deserialize<SystemFingerprint>(
            JsonSerializer.Serialize(full, Options), Options);
        Expect(roundTrip != null, "слепок не прочитался обратно из JSON");
        Expect(roundTrip != null && roundTrip.StartupNames.Count == 3,
            $"после чтения из JSON осталось записей автозапуска: {roundTrip?.StartupNames.Count}");
        Expect(roundTrip != null && roundTrip.RefreshRate == 165
               && roundTrip.RamModuleCount == 2
               && roundTrip.GpuDriverVersion == full.GpuDriverVersion
               && roundTrip.TakenUtc == full.TakenUtc,
            "после чтения из JSON слепок отличается от записанного");
        // A fingerprint read back from JSON must compare equal to the original, or every save
        // after a reload would add a duplicate entry.
        Expect(roundTrip != null && !ShouldRecord(roundTrip, full),
            "прочитанный из JSON слепок не совпал с исходным и вызвал бы лишнюю запись");

        // Changes are listed from direct causes to guesses.
        var older = Fingerprint(now.AddDays(-30));
        var newer = Fingerprint(now) with
        {
            RefreshRate = 60,
            RamModuleCount = 1,
            GpuDriverVersion = "32.0.15.8000",
            OsBuild = "26200",
            StartupNames = ["Steam", "Discord", "EpicGamesLauncher"]
        };
        // Expects five changes: refresh rate and module count as direct causes, the driver as
        // likely, and the OS build and the new startup entry as possible.
        var diff = Diff(older, newer);
        Expect(diff.Count == 5, $"из пяти изменений найдено {diff.Count}");
        Expect(diff.Count(change => change.Weight == ChronicleWeight.Direct) == 2,
            "частота экрана и планка памяти не признаны прямыми причинами");
        Expect(diff.Count > 0
               && (int)diff[0].Weight == (int)ChronicleWeight.Direct
               && diff[^1].Weight == ChronicleWeight.Possible,
            "изменения не отсортированы от прямых причин к совпадениям");
        // Two fingerprints that differ only in the time taken must give no changes.
        Expect(Diff(Fingerprint(now.AddDays(-30)), Fingerprint(now)).Count == 0,
            "в неизменившейся системе найдены изменения");

        return failures;
    }

    /// <summary>
    /// Matches game and scene pairs without regard to case, and the hash is built to agree with
    /// that equality. Analyze removes blank names and keys before grouping, so neither item is null
    /// when this comparer runs.
    /// </summary>
    private sealed class SceneComparer : IEqualityComparer<(string, string)>
    {
        public static readonly SceneComparer Instance = new();

        public bool Equals((string, string) left, (string, string) right)
        {
            return string.Equals(left.Item1, right.Item1, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(left.Item2, right.Item2, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((string, string) value)
        {
            return HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item1),
                StringComparer.OrdinalIgnoreCase.GetHashCode(value.Item2));
        }
    }
}
