using System.Security.Cryptography;
using AlveRex.Core;

namespace AlveRex.Services;

/// <summary>A release offered by the update server: its version, notes and installer file.</summary>
public sealed record UpdateInfo
{
    public string Version { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyList<string>? Changes { get; init; }
    public string Url { get; init; } = "";
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = "";

    /// <summary>
    /// Sizes under 1048576 bytes show as whole kilobytes, larger ones as megabytes with one
    /// decimal. For example, 524288 gives "512 KB" and 5242880 gives "5.0 MB". Zero or a negative
    /// size reads as unknown.
    /// </summary>
    public string SizeText => SizeBytes <= 0 ? Lang.T("неизвестен", "unknown")
        : SizeBytes < 1048576 ? Lang.T($"{SizeBytes / 1024.0:0} КБ", $"{SizeBytes / 1024.0:0} KB")
        : Lang.T($"{SizeBytes / 1048576.0:0.0} МБ", $"{SizeBytes / 1048576.0:0.0} MB");
}

/// <summary>TotalBytes is 0 or less when the server does not say the size.</summary>
public sealed record UpdateDownloadProgress(long ReceivedBytes, long TotalBytes)
{
    /// <summary>
    /// The cap keeps the bar at 100 when more bytes arrive than were announced: 1536 of 1024 shows
    /// 100, not 150.
    /// </summary>
    public double Percent => TotalBytes > 0 ? Math.Min(100, ReceivedBytes * 100.0 / TotalBytes) : 0;
}

/// <summary>Checks the update server for a newer version and downloads its installer into AppPaths.Updates.</summary>
public sealed class UpdateService
{
    private const string AvailableRu = "Доступно обновление: ", AvailableEn = "Update available: ";
    private readonly LogService _log;
    private readonly MelbeVelCloudBridge _cloud;

    public UpdateService(LogService log, MelbeVelCloudBridge cloud)
    {
        _log = log;
        _cloud = cloud;
    }

    public string LastCheckMessage { get; private set; } = Lang.T("Обновления ещё не проверялись", "Updates have not been checked yet");

    /// <summary>
    /// This matches by prefix in either language, because CheckAsync builds the message as the
    /// prefix plus the version.
    /// </summary>
    public bool IsUpdateAvailableMessage(string? text)
        => text is not null && (text.StartsWith(AvailableRu, StringComparison.Ordinal) || text.StartsWith(AvailableEn, StringComparison.Ordinal));

    /// <summary>The newer release, or null when this version is current or the server cannot be reached.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var latest = await _cloud.GetLatestUpdateAsync(cancellationToken).ConfigureAwait(false);
            // A version string that does not parse counts as not newer and is reported as the
            // latest.
            if (latest is null || !IsNewer(latest.Version, AppBrand.Version))
            {
                LastCheckMessage = Lang.T($"Установлена последняя версия {AppBrand.Version}", $"Version {AppBrand.Version} is the latest");
                return null;
            }
            LastCheckMessage = Lang.T(AvailableRu, AvailableEn) + latest.Version;
            _log.Info("Найдено обновление", latest.Version);
            return latest;
        }
        catch (Exception ex) when (ex is MelbeVelCloudBridge.CloudUnavailableException or HttpRequestException
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested through the caller's token is rethrown; any other
            // cancellation counts as an unreachable server.
            LastCheckMessage = Lang.T("Сервер обновлений недоступен", "The update server is unavailable");
            _log.Warning("Проверка обновлений не выполнена", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// This compares numerically, so "1.10" is newer than "1.9". Missing parts rank lower, so "1.2"
    /// is older than "1.2.0".
    /// </summary>
    private static bool IsNewer(string candidate, string current)
        => Version.TryParse(candidate.Trim(), out var next) && Version.TryParse(current, out var installed) && next > installed;

    /// <summary>
    /// Downloads the installer with progress and checks its size and SHA-256 against the manifest;
    /// returns the saved file's path.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo update, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        using var response = await _cloud.OpenDownloadAsync(update.Url, cancellationToken).ConfigureAwait(false);
        // This total only feeds progress; the size check below uses the manifest size alone.
        var total = response.Content.Headers.ContentLength ?? update.SizeBytes;
        // The name is built here, never taken from the server: the version keeps only letters,
        // digits and dots, and the installer is an .msi or an .exe.
        var version = string.Concat(update.Version.Where(c => char.IsAsciiLetterOrDigit(c) || c == '.'));
        var extension = Path.GetExtension(response.RequestMessage?.RequestUri?.AbsolutePath) is ".msi" ? ".msi" : ".exe";
        Directory.CreateDirectory(AppPaths.Updates);
        var target = Path.Combine(AppPaths.Updates, $"{AppBrand.AssemblyName}-{version}-setup{extension}");
        // The download goes to ".part" and takes the final name only after both checks pass. An
        // earlier file of the same version is then replaced.
        var partial = target + ".part";
        long received = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var file = File.Create(partial))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new UpdateDownloadProgress(received, total));
                }
            }
            // The size check is skipped when the manifest gives no size.
            if (update.SizeBytes > 0 && received != update.SizeBytes)
                throw new InvalidDataException(Lang.T($"Файл обновления неполный: {received} из {update.SizeBytes} байт.", $"The update file is incomplete: {received} of {update.SizeBytes} bytes."));
            // Convert.ToHexString gives uppercase, so the comparison ignores case to accept a
            // lowercase manifest hash.
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(Lang.T("Контрольная сумма файла обновления не совпала.", "The update file's checksum does not match."));
            File.Move(partial, target, overwrite: true);
        }
        catch
        {
            // The streams are already disposed when this runs, so the partial file is not held
            // open.
            File.Delete(partial);
            throw;
        }
        _log.Success("Обновление загружено", target);
        return target;
    }
}
