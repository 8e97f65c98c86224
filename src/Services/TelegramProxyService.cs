/*
 * Manages a portable Telegram proxy executable kept in AppPaths.TelegramProxy: reports its status,
 * installs it on demand from the latest GitHub release, starts and stops it, and opens Telegram's
 * proxy link. A process counts as the proxy only when its main module path equals the expected
 * executable path. Installation fetches the release JSON, picks the asset by name, checks the
 * download host, streams it to a uniquely named temp file, hashes it, compares against the release
 * digest when one is given, moves it over the executable with retries and then writes
 * release.json. ReadMetadata reads that file back to supply the version shown by GetSnapshot and
 * logged on start.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class TelegramProxyService
{
    private readonly LogService _log;
    private const string LatestReleaseApi = "https://api.github.com/repos/Flowseal/tg-ws-proxy/releases/latest";
    /// <summary>
    /// Used both as the release asset name to look for and as the local file name.
    /// </summary>
    private const string WindowsAsset = "TgWsProxy_windows.exe";
    /// <summary>
    /// One client shared by every instance, configured once by CreateClient.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    /// <summary>
    /// Set when a running proxy is found or started and cleared by StopAsync.
    /// </summary>
    private Process? _ownedProcess;

    public TelegramProxyService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// A running proxy is checked first, so it is reported as active and installed; otherwise the
    /// state depends only on whether the executable exists. Version is empty when release.json is
    /// missing or unreadable.
    /// </summary>
    public TelegramProxySnapshot GetSnapshot()
    {
        var executable = GetExecutablePath();
        var running = FindOwnedProcess(executable);
        if (running is not null)
        {
            _ownedProcess = running;
            return new TelegramProxySnapshot
            {
                Installed = true,
                Active = true,
                Version = ReadMetadata()?.Version ?? "",
                StatusText = "Telegram подключён",
                DetailText = "Подключение работает на этом ПК",
                AccentHex = "#56D6B6"
            };
        }

        var installed = File.Exists(executable);
        return new TelegramProxySnapshot
        {
            Installed = installed,
            Active = false,
            Version = ReadMetadata()?.Version ?? "",
            StatusText = installed ? "Готов к запуску" : "Готов к настройке",
            DetailText = installed ? "Компонент готов" : "Загрузится автоматически",
            AccentHex = installed ? "#61D9FF" : "#7D809A"
        };
    }

    /// <summary>
    /// Any exception, cancellation included, is caught and returned as a failed result carrying the
    /// exception message.
    /// </summary>
    public async Task<ConnectivityActionResult> InstallAndStartAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var executable = GetExecutablePath();
            if (!File.Exists(executable))
            {
                await InstallLatestAsync(cancellationToken);
            }

            // Prevents a second instance when the proxy is already running.
            if (FindOwnedProcess(executable) is not null)
                return new ConnectivityActionResult(true, false, "Telegram Proxy уже запущен.");

            // The data folder is created before launch; the process runs with the --portable
            // argument from the proxy folder via the shell.
            Directory.CreateDirectory(AppPaths.TelegramProxyData);
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = "--portable",
                WorkingDirectory = AppPaths.TelegramProxy,
                UseShellExecute = true
            };

            _ownedProcess = Process.Start(startInfo);
            // The short wait comes before the success log; the version falls back to a fixed label
            // when no metadata exists.
            await Task.Delay(800, cancellationToken);
            _log.Success("Запущен Telegram Proxy", ReadMetadata()?.Version ?? "официальная сборка");
            return new ConnectivityActionResult(true, false, "Telegram Proxy запущен. Настройка доступна через значок в трее.");
        }
        catch (Exception ex)
        {
            _log.Error("Не удалось запустить Telegram Proxy", ex);
            return new ConnectivityActionResult(false, false, ex.Message);
        }
    }

    /// <summary>
    /// Kills every process running from the expected executable path together with its child tree,
    /// waiting up to 5 s for each. The work is synchronous and the result always reports success,
    /// with the message depending on whether anything was stopped.
    /// </summary>
    public Task<ConnectivityActionResult> StopAsync(CancellationToken cancellationToken = default)
    {
        var executable = GetExecutablePath();
        var stopped = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // This check sits outside the try, so cancellation throws straight out of the call
                // rather than being swallowed per process.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // MainModule can throw for processes the app cannot inspect; those are skipped
                    // by the catch.
                    if (!string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                        continue;

                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                    stopped++;
                }
                catch
                {
                    // The proxy may have exited while enumerating.
                }
            }
        }

        // Cleared whether or not any process was stopped.
        _ownedProcess = null;
        return Task.FromResult(new ConnectivityActionResult(
            true,
            false,
            stopped > 0 ? "Telegram Proxy остановлен." : "Telegram Proxy уже остановлен."));
    }

    public bool OpenTelegram()
    {
        try
        {
            Process.Start(new ProcessStartInfo("tg://proxy") { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось открыть Telegram", ex.Message);
            return false;
        }
    }

    private async Task InstallLatestAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.TelegramProxy);
        try
        {
            // Removes a leftover file with the fixed temp name; new downloads use a unique name
            // instead.
            var tempPath = Path.Combine(AppPaths.TelegramProxy, $"{WindowsAsset}.download");
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch (IOException)
        {
            // If the old download is still locked, keep it in place.
        }

        using var response = await Client.GetAsync(LatestReleaseApi, cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // Snake_case names are mapped by the JsonPropertyName attributes on GitHubRelease and
        // GitHubAsset; a null result is turned into InvalidDataException.
        var release = JsonSerializer.Deserialize<GitHubRelease>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? throw new InvalidDataException("GitHub не вернул описание релиза.");
        var asset = release.Assets.FirstOrDefault(item => item.Name.Equals(WindowsAsset, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("В последнем релизе нет TgWsProxy_windows.exe.");

        // The asset URL must be absolute and its host must end with github.com, or nothing is
        // downloaded.
        if (!Uri.TryCreate(asset.BrowserDownloadUrl, UriKind.Absolute, out var downloadUri)
            || !downloadUri.Host.EndsWith("github.com", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("GitHub вернул недопустимый адрес загрузки.");
        }

        // A GUID in the name keeps each download separate, and FileMode.CreateNew throws rather
        // than reuse an existing file.
        var temp = Path.Combine(AppPaths.TelegramProxy, $"{WindowsAsset}.{Guid.NewGuid():N}.download");
        var destination = GetExecutablePath();
        var moved = false;
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering it; the using
            // block closes the target before the file is reopened for hashing.
            using (var download = await Client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                download.EnsureSuccessStatusCode();
                await using var source = await download.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await source.CopyToAsync(target, cancellationToken);
                await target.FlushAsync(cancellationToken);
            }

            string hash;
            await using (var hashSource = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash is taken from the bytes on disk and written as lowercase hex, 64
                // characters for SHA-256.
                var sha256 = await SHA256.HashDataAsync(hashSource, cancellationToken);
                hash = Convert.ToHexString(sha256).ToLowerInvariant();
            }

            // The digest is expected as "sha256:" followed by hex; [7..] drops that
            // seven-character prefix. Any other or missing digest only logs a warning and the
            // install continues.
            if (!string.IsNullOrWhiteSpace(asset.Digest)
                && asset.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
            {
                var expected = asset.Digest[7..].Trim();
                if (!hash.Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SHA-256 Telegram Proxy не совпал с digest GitHub Release.");
            }
            else
            {
                _log.Warning("GitHub Release не предоставил digest", "Файл получен по HTTPS и его локальный SHA-256 сохранён.");
            }

            // moved turns true only after the move succeeds, so the finally block deletes the temp
            // file whenever an earlier step threw.
            await MoveDownloadedFileAsync(temp, destination, cancellationToken);
            moved = true;

            var metadata = new InstallMetadata
            {
                Version = release.TagName,
                Sha256 = hash,
                InstalledAtUtc = DateTime.UtcNow
            };
            // Written after the move, so if this write fails the executable is installed but
            // GetSnapshot reports an empty version.
            await File.WriteAllTextAsync(GetMetadataPath(), JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        }
        finally
        {
            if (!moved)
            {
                try
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                catch
                {
                    // The verified destination was not changed; leaving a locked temp file is safest.
                }
            }
        }
    }

    /// <summary>
    /// Up to 12 attempts with waits of 150, 225, ... 975 ms, about 6.75 s in total, the last wait
    /// coming after the final failure. Only IOException is retried; other exceptions propagate at
    /// once.
    /// </summary>
    private static async Task MoveDownloadedFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        IOException? lastError = null;
        for (var attempt = 0; attempt < 12; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (IOException ex)
            {
                lastError = ex;
                await Task.Delay(150 + attempt * 75, cancellationToken);
            }
        }

        throw new IOException("Windows не удалось освободить загруженный файл Telegram Proxy для установки.", lastError);
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        // The User-Agent header is required by the GitHub API, and the Accept header asks for its
        // JSON media type.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("melbevel-optimizer", AppBrand.Version));
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return client;
    }

    private static string GetExecutablePath() => Path.Combine(AppPaths.TelegramProxy, WindowsAsset);
    private static string GetMetadataPath() => Path.Combine(AppPaths.TelegramProxy, "release.json");

    /// <summary>
    /// Any read or parse error yields null, which callers treat as an empty version.
    /// </summary>
    private static InstallMetadata? ReadMetadata()
    {
        try
        {
            var path = GetMetadataPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstallMetadata>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first matching process undisposed, so the caller owns it; a missing executable
    /// file short-circuits to null.
    /// </summary>
    private static Process? FindOwnedProcess(string executable)
    {
        if (!File.Exists(executable)) return null;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    return process;
            }
            catch
            {
                // Access can be denied for unrelated elevated/system processes.
            }
            // Reached only for processes that did not match, since a match returns above.
            process.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Only the tag and assets are read; other release fields are ignored.
    /// </summary>
    private sealed class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string TagName { get; set; } = "";

        [JsonPropertyName("assets")]
        public List<GitHubAsset> Assets { get; set; } = [];
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("browser_download_url")]
        public string BrowserDownloadUrl { get; set; } = "";

        [JsonPropertyName("digest")]
        public string? Digest { get; set; }
    }

    /// <summary>
    /// Stored as release.json with default property names and read back case-insensitively.
    /// </summary>
    private sealed class InstallMetadata
    {
        public string Version { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public DateTime InstalledAtUtc { get; set; }
    }
}
