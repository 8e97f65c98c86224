using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace AlveRex.Services;

/// <summary>
/// GameFocus: закрывает процессы пользователя перед запуском игры и возвращает ровно то,
/// что было закрыто. Каждый процесс закрывается отдельно — трогать системные службы, драйверы,
/// защиту и чужие сессии запрещено.
/// </summary>
public sealed class GameFocusService
{
    /// <summary>
    /// Compared with Process.ProcessName, which has no ".exe", ignoring case. Names such as
    /// "battle.net" keep their inner dot.
    /// </summary>
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass",
        "lsaiso", "svchost", "fontdrvhost", "dwm", "memory compression", "secure system",
        "wudfhost", "spoolsv", "conhost", "runtimebroker", "dllhost", "wmiprvse", "taskhostw",
        "explorer", "sihost", "ctfmon", "textinputhost", "audiodg", "startmenuexperiencehost",
        "shellexperiencehost", "searchhost", "applicationframehost", "systemsettings",
        "msmpeng", "nissrv", "securityhealthservice", "securityhealthsystray", "mpdefendercoreservice",
        "avp", "avgui", "avastui", "kavfs", "egui", "ekrn", "bdagent", "vsserv", "mbamservice",
        "mbam", "nvcontainer", "nvdisplay.container", "nvsphelper64", "amddvr", "radeonsoftware",
        "atieclxx", "atiesrxx", "igfxem", "igfxcuiservice", "rtkauduservice64",
        "alverex", "alverexpro",
        "steam", "steamservice", "steamwebhelper", "gameoverlayui", "epicgameslauncher",
        "epicwebhelper", "eadesktop", "eabackgroundservice", "battle.net", "agent",
        "riotclientservices", "riotclientux", "riotclientuxrender", "ubisoftconnect",
        "easyanticheat", "easyanticheat_eos", "beservice", "battleye", "vgc", "vgtray",
        "discord", "discordcanary", "discordptb", "obs64", "obs32", "streamlabs", "teamspeak",
        "ts3client", "mumble"
    };

    /// <summary>
    /// Признаки клиента, который маршрутизирует соединение.
    /// Сравнение идёт по вложенным именам файлов, а не по целой строке пути: строка
    /// проверяемого процесса состоит только из имени и папки установки, и по ней папки внутри
    /// самого приложения никогда не увидны — проверка расходилась с документированным поведением.
    /// Каждый маркер проверен на отсутствие в штатном Windows и в общем списке защищённого.
    /// </summary>
    private static readonly string[] VpnProcessMarkers =
    {
        "wireguard", "wintun", "openvpn", "tapinstall", "tap-windows", "softether", "strongswan",
        "ipsec", "l2tp", "pptp", "sstp", "openconnect",
        "tun2socks", "wstunnel", "stunnel",
        "nordvpn", "nordlynx", "protonvpn", "mullvad", "amnezia", "outline", "tailscale",
        "zerotier", "cloudflare", "warp", "forticlient", "anyconnect", "globalprotect",
        "windscribe", "expressvpn", "surfshark", "cyberghost", "ivpn", "riseup", "psiphon",
        "lantern", "hotspotshield", "hssrv", "tunnelbear", "privateinternetaccess", "pia-",
        "atlasvpn", "hideme", "planetvpn", "vpnify", "urban-vpn", "zenmate", "browsec",
        "radmin", "hamachi", "playit", "wippien", "softetherclient",
        "hiddify", "nekoray", "nekobox", "sing-box", "v2ray", "v2rayn", "xray", "clash",
        "shadowsocks", "ss-local", "trojan", "hysteria", "juicity", "naiveproxy", "proxifier",
        "goodbyedpi", "zapret", "winws", "byedpi", "spoofdpi", "greenTunnel", "throttlestop-dpi"
    };

    /// <summary>Описание часто начинается общим словом того клиента, который описывает.</summary>
    private static readonly string[] VpnMetadataMarkers =
    {
        "vpn", "wireguard", "openvpn", "tunneling", "tunnel adapter", "shadowsocks",
        "proxy client", "anti-censorship"
    };

    /// <summary>
    /// Общие слова iphlpapi: ими начинается имя почти любого адаптера Windows. Из них такие же
    /// слова мест установки клиентов брать нельзя — иначе любой браузер оказывается VPN.
    /// </summary>
    private static readonly HashSet<string> GenericAdapterWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "adapter", "windows", "network", "ethernet", "tunnel", "virtual", "microsoft", "miniport",
        "driver", "packet"
    };

    /// <summary>
    /// Комплект с версией и описанием живёт в PE-заголовке и вызывает тяжёлый разбор файла.
    /// Комплект ставится в одно место и не меняется на ходу, поэтому результат запоминается
    /// навсегда; проверка вызывается на каждом процессе при подготовке и не должна повторять разбор.
    /// </summary>
    private static readonly object MetadataGate = new();
    /// <summary>
    /// Keyed by full path, ignoring case. Entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, string> MetadataCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matched as substrings of the process name. Example: "msedgewebview2" contains "webview", so
    /// it is never reopened.
    /// </summary>
    private static readonly string[] NotStandalone =
    {
        "crashpad","crashhandler","crashreport","watchdog","updater","helper","subprocess","renderer","gpuprocess",
        "webview","elevat","setup","installer","uninstall","report"
    };

    private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private LogService _log;
    private readonly List<GameFocusClosedApp> _closed = new();
    private const int MaxRestored = 15;

    /// <summary>
    /// Браузер, fork или системный процесс не релоуз.
    /// Играть в браузер — редкая задача, но под пакетными путями Microsoft Store и в папках
    /// фоновых процессов вернуть программу нечем: её так и не удастся запустить повторно.
    /// Системная папка проверяется по всему пути, чтобы не зависеть от регистра и от записи имени диска.
    /// </summary>
    private static bool CanRelaunch(string name, string path, bool hadWindow)
    {
        // Without a window or a known path there is nothing sensible to start again.
        if (!hadWindow || string.IsNullOrEmpty(path))
        {
            return false;
        }
        // The Windows folder is matched as a path prefix. Programs from Store package folders are
        // never reopened either.
        if (path.StartsWith(WindowsDirectory, StringComparison.OrdinalIgnoreCase)
            || path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return !NotStandalone.Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasWindow(Process process)
    {
        try
        {
            // A failed read counts as no window, which also rules out reopening.
            return process.MainWindowHandle != IntPtr.Zero;
        }
        catch (Exception)
        {
            // У процесса другой сессии или уже умершего — обработчик оставляет только живой дескриптор; наружу ничего не пускаем.
            return false;
        }
    }

    private static bool IsRunning(string name, string path)
    {
        // Matches both name and full path, so a same-named program from another folder does not
        // count.
        foreach (var existing in Process.GetProcessesByName(name))
        {
            using (existing)
            {
                if (string.Equals(SafePath(existing), path, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Holds the live Process until the final loop disposes it. WorkingSet is read before any close
    /// attempt.
    /// </summary>
    private sealed record Candidate(Process Process, string Name, string Path, bool HadWindow, long WorkingSet);

    public GameFocusService(LogService log)
    {
        _log = log;
    }

    /// <summary>Прошлая пачка: её приложения остаются закрытыми, пока не вернутся кнопкой или приходом в Windows.</summary>
    public IReadOnlyList<GameFocusClosedApp> ClosedApps => _closed;

    /// <summary>
    /// Uses the same classification as the sweep but closes nothing. Entries are not merged by
    /// path, and it may list programs the sweep later fails to close.
    /// </summary>
    public IReadOnlyList<GameFocusClosedApp> Preview(int gamePid, IReadOnlyCollection<string> keepNames)
    {
        var ownSession = CurrentSessionId();
        var keep = new HashSet<string>(keepNames, StringComparer.OrdinalIgnoreCase);
        var gameTree = BuildGameProcessTree(gamePid);
        var vpnMarkers = BuildVpnMarkers();
        var result = new List<GameFocusClosedApp>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (!ShouldClose(process, gameTree, ownSession, keep, vpnMarkers))
                {
                    continue;
                }
                var path = SafePath(process);
                result.Add(new GameFocusClosedApp(process.ProcessName, path, CanRelaunch(process.ProcessName, path, HasWindow(process))));
            }
        }
        return result;
    }

    /// <summary>
    /// Что можно снять перед запуском сборки. Считается тем же кодом, что и сама закрытка:
    /// список не может расходиться с тем, что фактически снимается, — иначе затеи с
    /// «сэкономлено» просмотры становятся бессмысленны и составители тоже перестают им доверять.
    /// </summary>
    public IReadOnlyList<GameFocusCandidate> Candidates(IReadOnlyCollection<string> keepNames)
        => Background(keepNames).Where(item => item.Closable).ToList();

    /// <summary>
    /// То, что массовая закрытка трогать не будет, и причина. Общий список процессов снимков
    /// с именем системы, игры и своего окна не показывал, и нельзя было сказать, что ещё
    /// предстоит сделать: под снятой галочкой программа просто не предлагалась.
    /// </summary>
    public IReadOnlyList<GameFocusCandidate> Background(IReadOnlyCollection<string> keepNames)
    {
        var ownSession = CurrentSessionId();
        var keep = new HashSet<string>(keepNames, StringComparer.OrdinalIgnoreCase);
        var vpnMarkers = BuildVpnMarkers();
        var found = new Dictionary<string, (string Path, int Count, long Memory, bool Windowed, GameFocusKeepReason Reason)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // An empty game tree is passed here, so this list never reports Game.
                var reason = Classify(process, new HashSet<int>(), ownSession, keep, vpnMarkers, out var path);
                if (reason is null)
                {
                    continue;
                }
                long memory;
                // An unreadable working set counts as 0 bytes.
                try { memory = process.WorkingSet64; } catch { memory = 0; }
                var windowed = HasWindow(process);
                // Copies with the same name merge: instance count and memory add up, the first
                // non-empty path is kept, windowed is true if any copy has a window, and the
                // strongest reason wins.
                if (found.TryGetValue(process.ProcessName, out var current))
                {
                    // Одно имя на несколько копий и со снимком, и без: иначе разница мнимая,
                    // и можно было бы отключить проверку, чтобы процесс не фиксировать.
                    found[process.ProcessName] = (string.IsNullOrEmpty(current.Path) ? path : current.Path, current.Count + 1,
                        current.Memory + memory, current.Windowed || windowed, Stronger(current.Reason, reason.Value));
                }
                else
                {
                    found[process.ProcessName] = (path, 1, memory, windowed, reason.Value);
                }
            }
        }
        // Closable entries first, then the largest combined working set, then the name, to keep
        // the order stable.
        return found.Select(item => new GameFocusCandidate(item.Key, item.Value.Path, item.Value.Count, item.Value.Memory, item.Value.Windowed)
            { Reason = item.Value.Reason })
            .OrderBy(item => item.Closable ? 0 : 1).ThenByDescending(item => item.WorkingSetBytes)
            .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Если признак защиты есть хоть на одном копии, имя трогать нельзя: второй копией игры
    /// может оказаться свой VPN или засланный маскировочный процесс.
    /// </summary>
    private static GameFocusKeepReason Stronger(GameFocusKeepReason left, GameFocusKeepReason right) =>
        Weight(left) >= Weight(right) ? left : right;

    /// <summary>
    /// Closable and any other unlisted reason weigh 0. On equal weight Stronger keeps the left
    /// value, so the reason seen first for a name wins.
    /// </summary>
    private static int Weight(GameFocusKeepReason reason) => reason switch
    {
        GameFocusKeepReason.Game => 4,
        GameFocusKeepReason.System => 3,
        // Причина у списка одна, а нужен был и VPN. Слабее системной, сильнее обычного процесса.
        GameFocusKeepReason.Vpn => 2,
        GameFocusKeepReason.Excluded => 1,
        _ => 0
    };

    /// <summary>
    /// Неразрушающая самопроверка без закрытия: перечисление процессов и видимость VPN.
    /// Используется Diagnostics, чтобы статус обхода блокировок отличал «не установлен»,
    /// «не опознан» и «не запущен».
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var defects = new List<string>();
        // A separate instance with its own log, so the live _closed list of the real service is
        // not touched.
        var focus = new GameFocusService(new LogService());

        IReadOnlyList<GameFocusCandidate> candidates;
        // If enumeration fails, only this single defect is returned.
        try { candidates = focus.Candidates(Array.Empty<string>()); }
        catch (Exception ex) { return new[] { "перечисление процессов не выполнено: " + ex.Message }; }

        foreach (var candidate in candidates)
        {
            if (Protected.Contains(candidate.Name))
            {
                defects.Add("в списке защищённый процесс " + candidate.Name);
            }
            if (candidate.Instances < 1)
            {
                defects.Add($"{candidate.Name}: процессов посчитано {candidate.Instances}");
            }
        }
        // Background merges by name, so a repeated name means the merge broke.
        if (candidates.Select(item => item.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != candidates.Count)
        {
            defects.Add("одна программа попала в список несколько раз");
        }

        // Само себя и уже закрытое предлагать нельзя: первое убило бы комплект, второе вернуло бы
        // приложение повторно и связь с ним потерялась бы.
        var self = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        if (!string.IsNullOrEmpty(self) && candidates.Any(item => item.Name.Equals(self, StringComparison.OrdinalIgnoreCase)))
        {
            defects.Add("программа предлагает исключить саму себя");
        }
        if (candidates.Count > 0)
        {
            // Uses the first live candidate as a sample. With no candidates, the exclusion checks
            // are skipped.
            var first = candidates[0].Name;
            if (focus.Candidates(new[] { first }).Any(item => item.Name.Equals(first, StringComparison.OrdinalIgnoreCase)))
            {
                defects.Add(first + " предлагается, хотя уже в исключениях");
            }
            // А вот в общем списке такая программа быть должна, на месте нельзя было бы проверить
            // остальное: список в исключениях пуст почти у всех машин.
            var pinned = focus.Background(new[] { first })
                .FirstOrDefault(item => item.Name.Equals(first, StringComparison.OrdinalIgnoreCase));
            if (pinned is not null && pinned.Reason != GameFocusKeepReason.Excluded)
            {
                defects.Add($"{first}: причина {pinned.Reason} вместо «в исключениях»");
            }
        }

        // Общий список обязан быть тем же процессом, что и массовая закрытка. На нём проверять нельзя,
        // иначе расхождение достанется самой проверке и выглядит как порядок в списке.
        IReadOnlyList<GameFocusCandidate> background;
        // Returns the defects found so far plus this one.
        try { background = focus.Background(Array.Empty<string>()); }
        catch (Exception ex) { return defects.Append("общий список процессов не собран: " + ex.Message).ToArray(); }
        foreach (var item in candidates)
        {
            var other = background.FirstOrDefault(process => process.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
            // Every closable candidate must also be closable in the full list.
            if (other is not null && !other.Closable)
            {
                defects.Add(item.Name + " закрывается, но в общем списке помечен как «" + other.ReasonText + "»");
            }
        }
        // Всё, что не сняли, обязано сказать почему: пустая причина значит, что такой процесс молча прошёл бы мимо.
        foreach (var item in background)
        {
            if (!item.Closable && item.ReasonText.Length == 0)
            {
                defects.Add(item.Name + ": не закрывается без причины");
            }
            if (item.Closable && item.ReasonText.Length > 0)
            {
                defects.Add(item.Name + ": закрывается, но помечен как «" + item.ReasonText + "»");
            }
        }
        // explorer is in Protected, so it must show System, not a weaker reason.
        var shell = background.FirstOrDefault(item => item.Name.Equals("explorer", StringComparison.OrdinalIgnoreCase));
        if (shell is not null && shell.Reason != GameFocusKeepReason.System)
        {
            defects.Add($"explorer помечен как {shell.Reason}");
        }

        // По пути установки сюда попадает любое приложение в системном разделе, а фильтр
        // оставлял в показе только такие приложения — в «массовой закрытке» не осталось ничего.
        var markers = BuildVpnMarkers();
        // Fixed sample paths checked as strings only; no file is read.
        IReadOnlyList<(string Name, string Path)> vpnShapes =
        [
            ("nordvpn", @"C:\Program Files\NordVPN\nordvpn.exe"),
            ("wireguard", @"C:\Program Files\WireGuard\wireguard.exe"),
            ("winws", @"C:\Zapret\winws.exe"),
            ("nekoray", @"C:\Users\a\nekoray\nekoray.exe")
        ];
        foreach (var (name, path) in vpnShapes)
        {
            if (!MatchesVpn(name, path, markers))
            {
                defects.Add(name + " не опознан как сетевой путь");
            }
        }
        // Markers also come from live adapters, so an adapter word that appears in this path would
        // fail here.
        if (MatchesVpn("chrome", @"C:\Program Files\Google\Chrome\Application\chrome.exe", markers))
        {
            defects.Add("браузер принят за VPN — закрывать будет нечего");
        }
        // И процесс, и папка клиента появляются с новой версией; мимо проверки такой клиент
        // попал бы в ту же «не опознан», что и отсутствующий, а активное обёрнутое соединение исчезло бы молча.
        if (!MatchesVpnMetadata("Proton VPN Service Proton AG Proton VPN"))
        {
            defects.Add("клиент не опознан по свойствам файла");
        }
        if (MatchesVpnMetadata("Google Chrome Google LLC Google Chrome"))
        {
            defects.Add("браузер опознан как VPN по свойствам файла");
        }

        // Один и тот же файл может стоять в двух путях, и порядок проверки определяет то, что увидит пользователь.
        if (Stronger(GameFocusKeepReason.Closable, GameFocusKeepReason.Vpn) != GameFocusKeepReason.Vpn)
        {
            defects.Add("VPN-признак теряется на фоне обычного процесса");
        }
        if (Stronger(GameFocusKeepReason.Vpn, GameFocusKeepReason.System) != GameFocusKeepReason.System)
        {
            defects.Add("системная защита слабее VPN-пометки");
        }
        // An empty list means no defect was found.
        return defects;
    }

    public async Task<GameFocusSweepResult> SweepAsync(int gamePid, IReadOnlyCollection<string> keepNames, CancellationToken cancellationToken = default)
    {
        _closed.Clear();
        var closed = 0;
        var freed = 0L;
        var keep = new HashSet<string>(keepNames, StringComparer.OrdinalIgnoreCase);

        // Enumeration, classification and the polite close run on a worker thread. Processes
        // queued in pending stay undisposed so they can be checked and killed later, and every
        // other Process object is disposed right away.
        var (pending, vpnKept, skipped, gameTree) = await Task.Run(() =>
        {
            var ownSession = CurrentSessionId();
            var gameTree = BuildGameProcessTree(gamePid);
            var vpnMarkers = BuildVpnMarkers();
            var pending = new List<Candidate>();
            var vpnKept = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var skipped = 0;
            foreach (var process in Process.GetProcesses())
            {
                // A null reason (other session, no path, unreadable) is counted as skipped as
                // well, so skipped also counts other sessions' processes.
                var reason = Classify(process, gameTree, ownSession, keep, vpnMarkers);
                if (reason != GameFocusKeepReason.Closable)
                {
                    if (reason == GameFocusKeepReason.Vpn)
                    {
                        vpnKept.Add(process.ProcessName);
                    }
                    skipped++;
                    process.Dispose();
                    continue;
                }

                try
                {
                    var candidate = new Candidate(process, process.ProcessName, SafePath(process), HasWindow(process), process.WorkingSet64);
                    if (candidate.HadWindow)
                    {
                        // This only asks the window to close, and the return value is ignored. The
                        // pause below gives the program time to exit by itself before Kill is
                        // used.
                        process.CloseMainWindow();
                    }
                    pending.Add(candidate);
                }
                catch (Exception)
                {
                    // Права и краткоживущие helper-процессы не раскладываются по совести — процесс пропускается.
                    skipped++;
                    process.Dispose();
                }
            }
            return (pending, vpnKept, skipped, gameTree);
        }, cancellationToken);

        if (pending.Count > 0)
        {
            // The wait is needed only when some window was asked to close.
            await Task.Delay(1500, cancellationToken);
        }

        var relaunchable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in pending)
        {
            try
            {
                // Процесс игры и его потомки не трогаются: процесс Portal2 Launcher закрылся бы вместе с запуском игры.
                if (!candidate.Process.HasExited && !gameTree.Contains(candidate.Process.Id))
                {
                    candidate.Process.Kill();
                }
            }
            catch (Exception ex)
            {
                _log.Warning("GameFocus: процесс не закрыт", candidate.Name + " — " + ex.Message);
            }
        }

        // Gives killed processes time to exit before HasExited is read.
        await Task.Delay(1000, cancellationToken);
        foreach (var candidate in pending)
        {
            var process = candidate.Process;
            try
            {
                // A process still alive after the kill and the 1 s wait counts as skipped and
                // never enters _closed, so it is not reopened later.
                if (!process.HasExited)
                {
                    skipped++;
                    continue;
                }
                closed++;
                // Memory counts the working set captured before closing, so freed is the sum of
                // pre-close usage of processes that really exited.
                freed += candidate.WorkingSet;
                var relaunch = CanRelaunch(candidate.Name, candidate.Path, candidate.HadWindow);
                // У одного имени может оказаться несколько процессов с разными копиями на диске: первая копия останется в списке, остальные оживят улетевшие копии комплектом.
                if (relaunch && !relaunchable.Add(candidate.Path))
                {
                    continue;
                }
                _closed.Add(new GameFocusClosedApp(candidate.Name, candidate.Path, relaunch));
            }
            catch (Exception)
            {
                skipped++;
            }
            finally
            {
                process.Dispose();
            }
        }

        // Shown when no VPN process was kept.
        var keptVpn = vpnKept.Count > 0 ? string.Join(", ", vpnKept) : "не найдено";
        _log.Info("GameFocus освободил ресурсы", $"Закрыто: {closed}, пропущено: {skipped}, VPN оставлен: {keptVpn}, вернём при выходе: {relaunchable.Count}");
        return new GameFocusSweepResult(closed, skipped, _closed.ToArray())
        {
            FreedWorkingSetBytes = freed,
            VpnKept = vpnKept.ToArray()
        };
    }

    public async Task<int> RestoreClosedAsync(CancellationToken cancellationToken = default)
    {
        // Процессы пачками возвращают в Windows: мир, где 250 запущенных программ, заметно замедляется.
        var relaunchable = _closed.Where(a => a.Relaunchable);
        // Reopens at most MaxRestored programs, in closing order. Example: with 18 relaunchable
        // entries, 15 start and 3 are reported as dropped.
        var list = relaunchable.Take(MaxRestored).ToArray();
        var dropped = relaunchable.Count() - list.Length;
        // Cleared before any launch, so a second call reopens nothing, and dropped or
        // non-relaunchable entries are forgotten too.
        _closed.Clear();
        var restored = 0;
        foreach (var app in list)
        {
            try
            {
                if (!File.Exists(app.ExecutablePath))
                {
                    continue;
                }
                // Если за время игры программа уже поднялась сама, вторая копия была бы лишней.
                if (IsRunning(app.Name, app.ExecutablePath))
                {
                    continue;
                }
                // Через оболочку, а не UseShellExecute=false: последний отдаёт строку аргументов создателю процесса повторно, и кавычки внутри пути ломают её укоренённость.
                Process.Start(new ProcessStartInfo(app.ExecutablePath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(app.ExecutablePath) ?? "" });
                restored++;
                // Launches are spaced 400 ms apart. Cancelling during this wait stops the loop,
                // and programs already started stay counted.
                await Task.Delay(400, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Warning("GameFocus: не удалось вернуть приложение", app.Name + " — " + ex.Message);
            }
        }
        if (dropped > 0)
        {
            _log.Warning("GameFocus: возвращено не всё", $"Лимит {MaxRestored} за раз, осталось закрытыми: {dropped}");
        }
        _log.Info("GameFocus вернул приложения", $"Запущено: {restored}");
        return restored;
    }

    /// <summary>
    /// Drops the list without reopening anything.
    /// </summary>
    public void Forget() => _closed.Clear();

    private bool ShouldClose(Process process, HashSet<int> gameTree, uint ownSession, HashSet<string> keep, HashSet<string> vpnMarkers)
        => Classify(process, gameTree, ownSession, keep, vpnMarkers) == GameFocusKeepReason.Closable;

    private GameFocusKeepReason? Classify(Process process, HashSet<int> gameTree, uint ownSession, HashSet<string> keep, HashSet<string> vpnMarkers)
        => Classify(process, gameTree, ownSession, keep, vpnMarkers, out _);

    /// <summary>
    /// Чужая сессия, процесс игры и своя программа привратника не закрываются никогда.
    /// Имя из клиентов обхода блокировок не закрывается, даже если нужно одно соединение:
    /// набор имён открывает дорогу под видом такого клиента и не может опознать чужой.
    /// </summary>
    private GameFocusKeepReason? Classify(Process process, HashSet<int> gameTree, uint ownSession, HashSet<string> keep, HashSet<string> vpnMarkers, out string path)
    {
        path = "";
        try
        {
            // Session 0 is the Windows services session. Processes there, in another user's
            // session, or with an unreadable session return null and are neither closed nor
            // listed.
            if (!ProcessIdToSessionId((uint)process.Id, out var session) || session == 0 || session != ownSession)
            {
                return null;
            }
            path = SafePath(process);
            // Check order decides the reported reason: game tree, then own process and protected
            // names, then exclusions, then the VPN test. A protected name inside the game tree is
            // reported as Game.
            if (gameTree.Contains(process.Id))
            {
                return GameFocusKeepReason.Game;
            }
            if (process.Id == Environment.ProcessId || Protected.Contains(process.ProcessName))
            {
                return GameFocusKeepReason.System;
            }
            if (keep.Contains(process.ProcessName))
            {
                return GameFocusKeepReason.Excluded;
            }
            // Процесс без пути мог только что завершиться: считать такой снимком VPN — значит не закрыть
            // серверные данные, которым нужна ещё до но чужие. Спор идёт про маскировку, а она требует разбора пути.
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return LooksLikeVpnProcess(process.ProcessName, path, vpnMarkers)
                ? GameFocusKeepReason.Vpn
                : GameFocusKeepReason.Closable;
        }
        catch (Exception)
        {
            // Обработчик, недоступный выше по правам, лучше защитить, чем закрыть наугад.
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    private static uint CurrentSessionId()
    {
        using var process = Process.GetCurrentProcess();
        // If the lookup fails, session 1 is assumed.
        return ProcessIdToSessionId((uint)process.Id, out var session) ? session : 1;
    }

    private static string SafePath(Process process)
    {
        try
        {
            // Any failure becomes an empty path, which Classify treats as "do not touch".
            return AlveRex.Core.ProcessPath.Get(process);
        }
        catch (Exception)
        {
            // Папка больше не существует или процесс уже завершился.
            return "";
        }
    }

    private static HashSet<int> BuildGameProcessTree(int gamePid)
    {
        return ExpandGameProcessTree(gamePid, AlveRex.Models.ProcessTree.ReadParentProcessIds(), IsProtectedProcess);
    }

    /// <summary>
    /// A protected name (the shell, a service host, a store client) is never closed anyway; as an
    /// ancestor it would keep every program it started. A process that is gone counts as not protected.
    /// </summary>
    private static bool IsProtectedProcess(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return Protected.Contains(process.ProcessName);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// От процесса игры к корню и потом по всем детям: корневой процесс обычно лишь запускает настоящий, и его выпрямляют глубоко внутрь дерева.
    /// </summary>
    internal static HashSet<int> ExpandGameProcessTree(int gamePid, IReadOnlyDictionary<int, int> parents, Func<int, bool> isProtected)
    {
        var tree = new HashSet<int> { gamePid };
        var current = gamePid;
        // Walks up from the game through at most 32 ancestors. It stops at a parent id of 0, at a
        // protected process such as the shell that started the launcher, or at an id already in
        // the tree, so a parent loop left by reused ids cannot spin forever.
        for (var depth = 0; depth < 32 && parents.TryGetValue(current, out var parent) && parent > 0 && !isProtected(parent) && tree.Add(parent); depth++)
        {
            current = parent;
        }

        // Repeats full passes until nothing new joins, because a child may be listed before its
        // parent. Every descendant of each ancestor is added, not only the game's own children.
        // Example: with game 500, parent 400 and grandparent 300, the other children of 400 and
        // 300 also stay, unless 300 is protected (the shell), which never joins the tree.
        bool grew;
        do
        {
            grew = false;
            foreach (var (child, parent) in parents)
            {
                if (tree.Contains(parent) && tree.Add(child))
                {
                    grew = true;
                }
            }
        } while (grew);
        return tree;
    }

    /// <summary>Адаптеры с состоянием «рабочий»: туннели WireGuard и OpenVPN после переустановки живут в разных машинах, и список клиентов в приложении отстаёт.</summary>
    public static IReadOnlyList<NetworkInterface> VpnAdapters()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(NetworkDiagnosticsService.LooksLikeVpn)
                .ToList();
        }
        catch (Exception)
        {
            return Array.Empty<NetworkInterface>();
        }
    }

    /// <summary>Признаки собираются из подключённого адаптера, а список VPN клиентов добирается к ним.</summary>
    private static HashSet<string> BuildVpnMarkers()
    {
        var markers = new HashSet<string>(VpnProcessMarkers, StringComparer.OrdinalIgnoreCase);
        foreach (var adapter in VpnAdapters())
        {
            foreach (var word in (adapter.Name + " " + adapter.Description).Split(new[] { ' ', '-', '_', '.', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Adapter words become extra markers only if they are at least 4 letters or digits
                // and not generic. Markers are matched as substrings of every path, so short or
                // common words would tag unrelated programs. Example: "Wintun Userspace Tunnel"
                // adds "Wintun" and "Userspace" but not "Tunnel".
                if (word.Length >= 4 && word.All(char.IsLetterOrDigit) && !GenericAdapterWords.Contains(word))
                {
                    markers.Add(word);
                }
            }
        }
        return markers;
    }

    /// <summary>
    /// Свойства файла лежат в его PE-заголовке: клиент, установленный внутри Обхода блокировок,
    /// не виден по пути, но показывает себя здесь. Отказ чтения считается отсутствием сведений.
    /// </summary>
    private static string FileMetadata(string path)
    {
        // An empty path returns at once and is not cached.
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        lock (MetadataGate)
        {
            if (MetadataCache.TryGetValue(path, out var cached))
            {
                return cached;
            }
        }
        var result = "";
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            // Description, company and product are joined with spaces; a missing field leaves an
            // empty gap.
            result = $"{info.FileDescription} {info.CompanyName} {info.ProductName}";
        }
        catch (Exception)
        {
            // Файл занят, свой по правам или выполняется из другой сессии — сведений нет, а не сомнения.
        }
        // Empty results from a failed read are cached too, so a file that could not be read is
        // never retried. The lock is not held during the read, so two threads may read the same
        // file, and both store the same text.
        lock (MetadataGate)
        {
            MetadataCache[path] = result;
        }
        return result;
    }

    /// <summary>
    /// Сначала дешёвое сравнение пути с маркерами, и только если его нет — разбор свойств файла.
    /// Разбирать заголовок у всех проверяемых процессов нельзя: тысячи обращений к диску
    /// на каждый запуск и каждый обход — на старых машинах обход ложился бы.
    /// </summary>
    private static bool LooksLikeVpnProcess(string name, string path, HashSet<string> markers)
        => MatchesVpn(name, path, markers) || MatchesVpnMetadata(FileMetadata(path));

    private static bool MatchesVpn(string name, string path, HashSet<string> markers)
    {
        // The name and the full path are searched together, so a folder name counts. Example:
        // C:\Zapret\winws.exe matches both "zapret" and "winws".
        var haystack = name + " " + path;
        return markers.Any(marker => haystack.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool MatchesVpnMetadata(string metadata)
        => metadata.Length > 0 && VpnMetadataMarkers.Any(marker => metadata.Contains(marker, StringComparison.OrdinalIgnoreCase));
}
