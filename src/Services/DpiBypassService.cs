/*
 * Runs a DPI bypass component on the user's request. It installs a hash-checked archive into the
 * program's data folder, starts a chosen strategy script through cmd, and recognises the resulting
 * winws processes by their executable path under that folder. The version, archive name, hash,
 * download address and strategy list come from a JSON manifest that the constructor reads once.
 * StartAsync stops any owned winws first, reinstalls when the version marker differs, and then
 * polls for the new process. AutoSelectAsync calls StartAsync for one strategy after another and
 * checks each against an access probe, and StopAsync kills every owned winws.
 */
using System.Diagnostics;
using System.Text.Json;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class DpiBypassService
{
    private readonly LogService _log;
    private readonly AdminService _admin;
    private readonly ComponentManifest _manifest;
    private Process? _ownedProcess;
    /// <summary>
    /// Id of the strategy this instance last started. It is empty until a start succeeds and
    /// StopAsync clears it again. It lives only in memory, so a winws that is still running after
    /// the program restarts shows under the fallback strategy name.
    /// </summary>
    private string _activeStrategy;

    public DpiBypassService(LogService log, AdminService admin)
    {
        _log = log;
        _admin = admin;
        // The manifest is read once, so Strategies stays fixed for the life of the service. If it
        // fails to load, the list is empty and every start reports that no modes were found.
        _manifest = LoadManifest(log);
        _activeStrategy = "";
    }

    public IReadOnlyList<DpiStrategyOption> Strategies => _manifest.Strategies;

    public DpiBypassSnapshot GetSnapshot()
    {
        var root = ResolveComponentRoot();
        // A process counts as active only when its executable lies under the resolved install
        // root. A winws started from anywhere else is ignored.
        var process = FindOwnedWinws(root);
        if (process is not null)
        {
            _ownedProcess = process;
            // Ищем по идентификатору, а не по имени файла: один наш каталог
            // может держать на выбор несколько режимов, и файл совпадает.
            var current = Strategies.FirstOrDefault(item =>
                item.Id.Equals(_activeStrategy, StringComparison.OrdinalIgnoreCase));
            return new DpiBypassSnapshot
            {
                Installed = true,
                Active = true,
                StrategyName = current?.Name ?? "Активная стратегия",
                StatusText = "Подключение активно",
                DetailText = "Выбранный режим работает",
                AccentHex = "#56D6B6"
            };
        }

        return new DpiBypassSnapshot
        {
            Installed = root is not null,
            Active = false,
            StrategyName = "Не запущено",
            StatusText = root is null ? "Готов к настройке" : "Готов к запуску",
            DetailText = "Запускается только по вашей команде",
            AccentHex = root is null ? "#7D809A" : "#61D9FF"
        };
    }

    public async Task<ConnectivityActionResult> StartAsync(string strategyId, CancellationToken cancellationToken = default)
    {
        // The second constructor argument is true only on this path, where administrator rights
        // are missing.
        if (!_admin.IsAdministrator)
            return new ConnectivityActionResult(false, true, "Windows попросит подтверждение администратора.");

        // The strategy is chosen in three steps: the requested id, then the first recommended
        // entry, then the first entry of any kind. For example, an unknown id "x" falls through to
        // the recommended strategy.
        var strategy = Strategies.FirstOrDefault(item =>
            item.Id.Equals(strategyId, StringComparison.OrdinalIgnoreCase))
            ?? Strategies.FirstOrDefault(item => item.Recommended)
            ?? Strategies.FirstOrDefault();
        if (strategy is null)
            return new ConnectivityActionResult(false, false, "Не найдены режимы подключения.");

        try
        {
            // Any winws still running from this install is killed before the new script runs, so
            // two strategies never run at once.
            await StopAsync(cancellationToken);
            var root = await EnsureInstalledAsync(cancellationToken);
            // The two flag files are removed on every start, not just after install, so a copy
            // created after installation is deleted again.
            RemoveUnsafeFlags(root);
            var script = Path.Combine(root, strategy.Script);
            if (!File.Exists(script))
                return new ConnectivityActionResult(false, false, $"Файл стратегии не найден: {strategy.Script}");

            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"),
                Arguments = $"/d /c \"\"{script}\"\"",
                WorkingDirectory = root,
                UseShellExecute = true,
                CreateNoWindow = false,
                WindowStyle = ProcessWindowStyle.Normal
            };

            using var launcher = Process.Start(startInfo);

            // Скрипты Zapret запускают winws и сразу возвращают управление
            // окну консоли. Поэтому короткая пауза уже выглядит как оборванный
            // запуск, хотя обход часто поднимается секунду спустя.
            const int attempts = 48;
            // 48 attempts spaced 250 ms apart wait about 12 seconds for winws before giving up.
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var owned = FindOwnedWinws(root);
                if (owned is not null)
                {
                    _ownedProcess = owned;
                    _activeStrategy = strategy.Id;
                    _log.Success("Запущен Zapret", $"Zapret {_manifest.Version} · {strategy.Script}");
                    return new ConnectivityActionResult(true, false, $"Запущен {strategy.Script}.");
                }

                // Only a non-zero exit code ends the wait early. A launcher that exits with 0
                // keeps the polling going, because the script returns before winws appears.
                if (launcher is not null && launcher.HasExited && launcher.ExitCode != 0)
                {
                    return new ConnectivityActionResult(
                        false,
                        false,
                        $"{strategy.Script} завершился с кодом {launcher.ExitCode}. Проверьте видимое окно CMD и антивирус.");
                }

                await Task.Delay(250, cancellationToken);
            }

            return new ConnectivityActionResult(
                false,
                false,
                "BAT запущен, но winws.exe пока не обнаружен. Проверьте открытое окно CMD: скрипт может ожидать подтверждение или конфликтовать с другой службой Zapret.");
        }
        catch (Exception ex)
        {
            // The general catch also catches OperationCanceledException from the delay. A
            // cancelled start therefore returns a failed result instead of throwing.
            _log.Error("Не удалось запустить Zapret", ex);
            return new ConnectivityActionResult(false, false, ex.Message);
        }
    }

    /// <summary>
    /// Подбирает режим обхода для сети пользователя вместо того, чтобы заставлять
    /// его угадывать по одному. Режимы перебираются по порядку, и каждый проверяется
    /// по фактически блокируемым сервисам. Если ни один режим не помог, обход
    /// останавливается.
    /// </summary>
    public async Task<DpiAutoSelectResult> AutoSelectAsync(
        AccessProbeService probe,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        if (!_admin.IsAdministrator)
            return DpiAutoSelectResult.NeedsElevation();

        progress?.Report(Lang.T("Проверяем, нужен ли обход…", "Checking whether the bypass is needed…"));
        // The first probe runs without changing anything. It decides whether any mode needs trying
        // at all.
        var baseline = await probe.CheckAsync(cancellationToken);
        if (baseline.Verdict == AccessVerdict.NoNetwork)
            return DpiAutoSelectResult.Stopped(baseline, baseline.Summary);
        if (baseline.AllReachable)
        {
            // Если режим уже запущен, сообщаем, что он работает, и ничего не перезапускаем.
            var running = GetSnapshot().Active;
            return DpiAutoSelectResult.Stopped(baseline,
                running
                    ? Lang.T("Текущий режим работает: всё проверенное открывается. Менять его не на что.",
                             "The current mode works: everything checked opens. There is nothing to change it for.")
                    : baseline.Summary);
        }

        // Запущенный режим останавливается, чтобы сравнивать с чистой сетью.
        if (GetSnapshot().Active)
        {
            // The baseline is probed again after the stop, so strategies are compared against the
            // unbypassed network and not against the mode that was running.
            await StopAsync(cancellationToken);
            baseline = await probe.CheckAsync(cancellationToken);
        }

        // Рекомендованный режим проверяется первым, остальные — по порядку идентификаторов.
        var order = Strategies
            .OrderByDescending(item => item.Recommended)
            .ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (order.Length == 0)
            return DpiAutoSelectResult.Stopped(baseline, Lang.T("Не найдены режимы подключения.", "No connection modes were found."));

        // Entries are ordered recommended first, because true sorts above false in descending
        // order, and then by id. For example, ids "b", "a" and a recommended "c" are tried as c,
        // a, b.
        DpiStrategyOption? best = null;
        // bestCheck starts at the baseline, so a strategy is only remembered if it opens more than
        // the clean network does.
        var bestCheck = baseline;
        var tried = 0;

        foreach (var strategy in order)
        {
            cancellationToken.ThrowIfCancellationRequested();
            tried++;
            progress?.Report(Lang.T($"Пробуем {strategy.Name} ({tried} из {order.Length})…",
                                    $"Trying {strategy.Name} ({tried} of {order.Length})…"));

            // Each StartAsync stops the previous strategy itself. A strategy that fails to start
            // is skipped, and the counter still counts it as tried.
            var started = await StartAsync(strategy.Id, cancellationToken);
            if (!started.Success)
                continue;

            // Правила цепляются не мгновенно, поэтому проверка идёт после паузы.
            await Task.Delay(1500, cancellationToken);
            // The probe runs about 1.5 s after winws appears, so the filtering rules have time to
            // take effect.
            var current = await probe.CheckAsync(cancellationToken);
            if (current.AllReachable)
            {
                _activeStrategy = strategy.Id;
                _log.Success(Lang.T("Режим обхода подобран", "Bypass mode selected"),
                             Lang.T($"{strategy.Name}: открылось всё проверенное ({current.Total} из {current.Total}).",
                                    $"{strategy.Name}: everything checked opened ({current.Total} of {current.Total})."));
                return DpiAutoSelectResult.Found(strategy, current, tried, order.Length);
            }

            // The comparison is strict, so on a tie the earlier strategy in the order wins. For
            // example, with a baseline of 2 and results of 3, 3 and 4, best ends as the third
            // strategy.
            if (current.Reachable > bestCheck.Reachable)
            {
                best = strategy;
                bestCheck = current;
            }
        }

        // Полного успеха нет ни у одного режима — берём самый полезный, если он
        // действительно лучше чистой сети, и проверяем его снова после запуска.
        if (best is not null && bestCheck.Reachable > baseline.Reachable)
        {
            // The best strategy is started again because the loop left the last-tried one running.
            // The final probe is returned as is, even if it scores lower than the earlier run.
            var started = await StartAsync(best.Id, cancellationToken);
            if (started.Success)
            {
                await Task.Delay(1500, cancellationToken);
                var final = await probe.CheckAsync(cancellationToken);
                return DpiAutoSelectResult.Partial(best, final, tried, order.Length);
            }
        }

        // This is reached when nothing beat the baseline or the restart failed. In both cases
        // whatever the loop left running is stopped.
        await StopAsync(cancellationToken);
        return DpiAutoSelectResult.Stopped(baseline,
            Lang.T($"Ни один из {order.Length} режимов не открыл заблокированные сервисы. Обход остановлен — оставлять работать то, что не помогло, незачем. Причина может быть не в DPI: проверьте VPN, прокси и антивирус.",
                   $"None of the {order.Length} modes opened the blocked services. The bypass has been stopped — there is no point leaving something running that did not help. The cause may not be DPI: check your VPN, proxy and antivirus."));
    }

    public Task<ConnectivityActionResult> StopAsync(CancellationToken cancellationToken = default)
    {
        // Elevation is requested only when an owned winws is actually running. Otherwise the
        // method falls through and reports success.
        if (!_admin.IsAdministrator && GetSnapshot().Active)
            return Task.FromResult(new ConnectivityActionResult(false, true, "Windows попросит подтверждение администратора."));

        var root = ResolveComponentRoot();
        var stopped = 0;
        // Each yielded process is disposed here. A failure to kill one is logged and does not stop
        // the rest.
        foreach (var process in FindOwnedWinwsProcesses(root))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (process)
            {
                try
                {
                    // The whole tree is killed, so children started by winws also end. The wait
                    // for exit is capped at 5 seconds.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                    stopped++;
                }
                catch (Exception ex)
                {
                    _log.Warning("Не удалось остановить winws", ex.Message);
                }
            }
        }

        _ownedProcess = null;
        _activeStrategy = "";
        return Task.FromResult(new ConnectivityActionResult(true, false, stopped > 0 ? "Подключение остановлено." : "Подключение уже остановлено."));
    }

    /// <summary>
    /// Ставит компонент в каталог данных программы. Прежняя установка удаляется
    /// только целиком: смесь файлов двух версий оказывается неисправимой.
    /// </summary>
    private async Task<string> EnsureInstalledAsync(CancellationToken cancellationToken)
    {
        // The marker lives in the component folder itself and not in the resolved root. Deleting
        // that folder therefore removes the marker too.
        var existing = ResolveComponentRoot();
        var marker = Path.Combine(AppPaths.ZapretComponent, ".component-version");
        // The version must match exactly after trimming. Any difference, such as "1.2" against
        // "1.2.0", forces a full reinstall.
        if (existing is not null && File.Exists(marker))
        {
            var installed = (await File.ReadAllTextAsync(marker, cancellationToken)).Trim();
            if (string.Equals(installed, _manifest.Version, StringComparison.Ordinal))
                return existing;
        }

        var archive = await EnsureArchiveAsync(cancellationToken);
        // The old folder is wiped before extraction, so files from two versions never mix.
        if (Directory.Exists(AppPaths.ZapretComponent))
            Directory.Delete(AppPaths.ZapretComponent, recursive: true);
        Directory.CreateDirectory(AppPaths.ZapretComponent);

        // If extraction throws, no marker exists yet, so the next start reinstalls from scratch.
        ExtractSafely(archive, AppPaths.ZapretComponent);
        var root = ResolveComponentRoot()
            ?? throw new InvalidDataException("Структура архива Zapret не распознана.");
        RemoveUnsafeFlags(root);
        // The marker is written last. It exists only after extraction and the flag cleanup have
        // both finished.
        await File.WriteAllTextAsync(marker, _manifest.Version, cancellationToken);
        return root;
    }

    private async Task<string> EnsureArchiveAsync(CancellationToken cancellationToken)
    {
        // Sources are tried in order: the archive shipped beside the program, then the cached
        // download, then a fresh download. Each must match the manifest hash before it is used.
        var shipped = Path.Combine(AppContext.BaseDirectory, "ThirdParty", "Zapret", _manifest.Archive);
        if (File.Exists(shipped) && await MatchesHashAsync(shipped, cancellationToken))
            return shipped;

        // Уже скачанный архив используется, если совпадает по хешу; иначе он удаляется.
        var cached = Path.Combine(AppPaths.ZapretDownloads, _manifest.Archive);
        // A cached archive with a wrong hash is deleted, and a failure to delete it is ignored, so
        // a new download can replace it.
        if (File.Exists(cached))
        {
            if (await MatchesHashAsync(cached, cancellationToken))
                return cached;
            try { File.Delete(cached); } catch { }
        }

        // Without a download address a missing archive is fatal. The exception names the shipped
        // path that was expected.
        if (string.IsNullOrWhiteSpace(_manifest.Download))
            throw new FileNotFoundException("Компонент обхода не найден, а адрес загрузки не задан.", shipped);

        Directory.CreateDirectory(AppPaths.ZapretDownloads);
        // The download goes to a ".part" file first, so a broken transfer never sits under the
        // cached name.
        var temporary = cached + ".part";
        try
        {
            _log.Info("Загружаем компонент обхода", $"{_manifest.Archive} · {_manifest.Version}");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            await using (var response = await http.GetStreamAsync(_manifest.Download, cancellationToken))
            await using (var output = File.Create(temporary))
                await response.CopyToAsync(output, cancellationToken);

            // A hash mismatch throws InvalidDataException, which the exception filter below lets
            // pass unwrapped.
            if (!await MatchesHashAsync(temporary, cancellationToken))
                throw new InvalidDataException("Контрольная сумма скачанного архива Zapret не совпала.");

            // The file is moved only after verification, so the cached name always holds an
            // archive that matched the hash.
            File.Move(temporary, cached, overwrite: true);
            _log.Success("Компонент обхода загружен", cached);
            return cached;
        }
        catch (Exception ex) when (ex is not InvalidDataException)
        {
            // Any other failure, including cancellation and timeouts, is rewrapped with a
            // connectivity hint.
            throw new InvalidOperationException(
                "Не удалось скачать компонент обхода. Проверьте подключение к интернету — файл берётся с downloads.example.",
                ex);
        }
        finally
        {
            // After a successful move the ".part" file no longer exists, so this cleanup only acts
            // on failed or cancelled downloads.
            if (File.Exists(temporary))
                try { File.Delete(temporary); } catch { }
        }
    }

    private async Task<bool> MatchesHashAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            // The hash is streamed, so large archives are not loaded into memory. Any read error
            // turns into a mismatch rather than an exception.
            var hash = await SHA256.HashDataAsync(stream, cancellationToken);
            var text = Convert.ToHexString(hash).ToLowerInvariant();
            return text.Equals(_manifest.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Проверяет описание компонента без сети и без запуска: версию, архив,
    /// контрольную сумму, стратегии и адрес загрузки.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck() => SelfCheck(Path.Combine(AppContext.BaseDirectory, "Data", "zapret-component.json"));

    /// <summary>
    /// Missing, unreadable or null manifests end the check at once. All other problems are
    /// collected together, so one run can report several issues.
    /// </summary>
    internal static IReadOnlyList<string> SelfCheck(string manifestPath)
    {
        var issues = new List<string>();
        if (!File.Exists(manifestPath))
        {
            issues.Add("Описание компонента обхода не найдено рядом с программой");
            return issues;
        }

        ComponentManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ComponentManifest>(
                File.ReadAllText(manifestPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            issues.Add("Описание компонента обхода не читается: " + ex.Message);
            return issues;
        }

        if (manifest is null)
        {
            issues.Add("Описание компонента обхода пустое");
            return issues;
        }
        if (string.IsNullOrWhiteSpace(manifest.Version))
            issues.Add("У компонента обхода нет версии");
        if (string.IsNullOrWhiteSpace(manifest.Archive))
            issues.Add("У компонента обхода нет имени архива");
        // Sixty-four characters is the length of a SHA-256 digest written as hex, 32 bytes with
        // two characters each.
        if (manifest.Sha256.Length != 64)
            issues.Add($"Контрольная сумма компонента длиной {manifest.Sha256.Length} вместо 64");
        if (manifest.Strategies.Count == 0)
            issues.Add("У компонента обхода нет ни одной стратегии");
        // Only the first failing download rule is reported: empty, then not https, then not ending
        // in the archive name.
        if (string.IsNullOrWhiteSpace(manifest.Download))
            issues.Add("Не задан адрес загрузки компонента обхода, а из установщика он убран");
        else if (!manifest.Download.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            issues.Add("Адрес загрузки компонента обхода не по https");
        else if (!manifest.Download.EndsWith(manifest.Archive, StringComparison.OrdinalIgnoreCase))
            issues.Add("Адрес загрузки ведёт не к тому архиву, который ждёт программа");

        return issues;
    }

    private static void ExtractSafely(string archivePath, string destination)
    {
        // The trailing separator stops a sibling folder from passing the prefix test. For example,
        // with destination C:\D\Comp, the entry "../Comp2/x" resolves to C:\D\Comp2\x, which does
        // not start with "C:\D\Comp\", so extraction throws.
        var fullDestination = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(fullDestination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Архив содержит небезопасный путь.");
            // Entries with an empty Name are folder entries in the zip, so only the folder is
            // created for them.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    private static void RemoveUnsafeFlags(string root)
    {
        // Each flag file is deleted only if present, and both are looked up under the utils folder
        // of the resolved root.
        foreach (var file in new[] { Path.Combine("utils", "check_updates.enabled"), Path.Combine("utils", "game_filter.enabled") })
        {
            var path = Path.Combine(root, file);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    private static string? ResolveComponentRoot()
    {
        // The root is either the component folder itself, when it contains service.bat, or the
        // first direct subfolder that holds both service.bat and bin\winws.exe. That covers
        // archives that unpack into one nested folder.
        if (!Directory.Exists(AppPaths.ZapretComponent))
            return null;
        if (File.Exists(Path.Combine(AppPaths.ZapretComponent, "service.bat")))
            return AppPaths.ZapretComponent;

        // Only one level down is searched. If several subfolders qualify, the one picked depends
        // on enumeration order.
        return Directory.EnumerateDirectories(AppPaths.ZapretComponent)
            .FirstOrDefault(path => File.Exists(Path.Combine(path, "service.bat")) &&
                                    File.Exists(Path.Combine(path, "bin", "winws.exe")));
    }

    private static Process? FindOwnedWinws(string? root) =>
        FindOwnedWinwsProcesses(root).FirstOrDefault();

    /// <summary>
    /// The caller owns and must dispose every yielded process. Non-matching ones are disposed here.
    /// </summary>
    private static IEnumerable<Process> FindOwnedWinwsProcesses(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
            yield break;
        // A process whose path cannot be read is skipped rather than failing the whole search.
        foreach (var process in Process.GetProcessesByName("winws"))
        {
            string? path = null;
            try { path = ProcessPath.Get(process); }
            catch { }
            // The comparison is a case-insensitive prefix test on the executable path against the
            // install root.
            if (path is not null && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                yield return process;
            else
                process.Dispose();
        }
    }

    /// <summary>
    /// Список стратегий не зашит в код: он лежит рядом с программой в файле описания компонента.
    /// </summary>
    private static ComponentManifest LoadManifest(LogService log)
    {
        // This path is the same one the parameterless SelfCheck validates.
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "zapret-component.json");
        try
        {
            var text = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ComponentManifest>(
                       text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new ComponentManifest();
        }
        catch (Exception ex)
        {
            // Any read or parse error is logged as a warning and yields an empty manifest, so the
            // service still constructs.
            log.Warning("Описание Zapret не загружено", ex.Message);
            return new ComponentManifest();
        }
    }

    /// <summary>
    /// JSON property names are matched case-insensitively. Each property defaults to empty when it
    /// is absent, so a manifest that is partly filled in still loads.
    /// </summary>
    private sealed class ComponentManifest
    {
        public string Version { get; set; } = "";
        public string Archive { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Download { get; set; } = "";
        public List<DpiStrategyOption> Strategies { get; set; } = new();
    }
}
