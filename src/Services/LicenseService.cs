/*
 * Keeps the session's license state and turns it into an access tier. Licenses come from a locally
 * stored license read through the cloud bridge, or from the server on activation or trial start.
 * TryLoadLocalLicense is the central path: IsActivated, CurrentTier and the online check all rely
 * on it, and it clears CurrentLicense before reloading. Trials also pass a clock-rewind rule,
 * which SelfCheck tests. Trial attempts are kept in a JSON trial file through LoadTrial and
 * SaveTrial. The online check can clear CurrentLicense and delete the local license file.
 */
using System.IO;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class LicenseService
{
    private readonly LogService _log;
    private readonly MelbeVelCloudBridge _cloud;

    public LicenseService(LogService log, MelbeVelCloudBridge cloud)
    {
        _log = log;
        _cloud = cloud;
    }

    /// <summary>
    /// Set by a successful local load, activation or trial start. It is cleared by
    /// ClearLocalLicense and at the start of every TryLoadLocalLicense call, so a failed load
    /// leaves it null.
    /// </summary>
    public LicenseTokenPayload? CurrentLicense { get; private set; }

    /// <summary>
    /// Loads and validates the locally stored license on every access.
    /// </summary>
    public bool IsActivated => TryLoadLocalLicense(out _);

    public AccessTier CurrentTier
    {
        get
        {
            // A cached license skips the load; otherwise a successful load fills CurrentLicense,
            // which the next line reads. No license at all resolves to Free.
            if (CurrentLicense is null && !TryLoadLocalLicense(out _)) return AccessTier.Free;
            var license = CurrentLicense;
            return license is null
                ? AccessTier.Free
                : AccessTierPolicy.Resolve(license.Tier, license.Trial, license.Product, license.Edition, license.ExpiresAt);
        }
    }

    /// <summary>
    /// Loads the local license. A trial is rejected and recorded as used while
    /// the system clock reads earlier than the latest moment already observed
    /// by the monotonic clock; a purchased license is not affected by clock changes.
    /// </summary>
    public bool TryLoadLocalLicense(out LicenseTokenPayload? license)
    {
        license = null;
        // Clearing first means every early return below leaves no license in memory, so even
        // reading IsActivated drops a cached license when the stored one no longer loads.
        CurrentLicense = null;

        if (!_cloud.TryLoadLocalLicense(out var cloudLicense, out var failure) || cloudLicense is null)
        {
            // Only warns when a license file exists, so a machine that was never activated
            // produces no warning.
            if (!string.IsNullOrWhiteSpace(failure) && File.Exists(AppPaths.LicenseFile))
                _log.Warning("Локальная лицензия отклонена", failure);
            return false;
        }

        var mapped = Map(cloudLicense);
        // Only a trial with a rewound clock fails this rule. It is then marked Used, but
        // LastAskedUtc keeps its stored value, so TryStartTrialAsync's 24-hour wait still counts
        // from the last real request.
        if (!TrialAcceptable(mapped.Trial, MonotonicClock.MovedBackwards))
        {
            _log.Warning("Пробный доступ приостановлен", $"системные часы отведены назад относительно {MonotonicClock.HighWater:u}");
            SaveTrial(new TrialRecord
            {
                State = TrialState.Used,
                ExpiresAt = mapped.ExpiresAt,
                LastAskedUtc = LoadTrial().LastAskedUtc,
            });
            return false;
        }

        // Observe is reached only after the license is accepted; a rejected load returns before
        // it.
        MonotonicClock.Observe();
        license = mapped;
        CurrentLicense = license;
        return true;
    }

    /// <summary>
    /// Clock rule: a trial is unusable while the clock has moved backwards.
    /// A paid license is accepted regardless.
    /// </summary>
    internal static bool TrialAcceptable(bool trial, bool clockMovedBack)
        => !trial || !clockMovedBack;

    /// <summary>Self-test of the rewind rule. Empty = PASSED.</summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        // Covers all four trial/clock combinations; only trial with a rewound clock is expected to
        // be rejected, and an empty list means every case matched.
        var failures = new List<string>();
        if (TrialAcceptable(trial: true, clockMovedBack: true))
            failures.Add("пробный доступ пережил перевод часов назад");
        if (!TrialAcceptable(trial: true, clockMovedBack: false))
            failures.Add("пробный доступ отклонён при исправных часах");
        if (!TrialAcceptable(trial: false, clockMovedBack: true))
            failures.Add("купленная лицензия отобрана из-за перевода часов");
        if (!TrialAcceptable(trial: false, clockMovedBack: false))
            failures.Add("купленная лицензия отклонена без причины");
        return failures;
    }

    public bool IsTrialActive => CurrentLicense?.Trial == true;

    public async Task<bool> TryStartTrialAsync(CancellationToken cancellationToken = default)
    {
        // IsActivated runs a full local load, so any accepted license, trial or paid, stops a new
        // trial request before the server is contacted.
        if (IsActivated) return false;

        var record = LoadTrial();
        var now = DateTimeOffset.UtcNow;
        // Cooldown applies only to the Used state. For example, a request at 10:00 blocks a retry
        // at 09:00 the next day (23 h) but allows one at 10:01; an Unavailable record may retry at
        // once.
        if (record.State == TrialState.Used && record.LastAskedUtc is { } previous && now - previous < TimeSpan.FromHours(24))
            return false;

        // Set before the request so every branch below, including the exception path, saves this
        // attempt's time.
        record.LastAskedUtc = now;
        try
        {
            var result = await _cloud.RequestTrialAsync(cancellationToken).ConfigureAwait(false);
            if (result.Ok && result.License is not null)
            {
                record.State = TrialState.Active;
                record.ExpiresAt = result.ExpiresAt;
                SaveTrial(record);
                MonotonicClock.Observe();
                // Unlike the local load, the license here comes straight from the server response
                // rather than from the stored file.
                CurrentLicense = Map(result.License);
                _log.Info("Пробный доступ PRO активирован", $"до {result.ExpiresAt:dd.MM.yyyy HH:mm} UTC");
                return true;
            }

            record.State = result.AlreadyUsed ? TrialState.Used : TrialState.Unavailable;
            // Keeps an expiry already on the record and only fills it from the server when none is
            // stored.
            record.ExpiresAt ??= result.ExpiresAt;
            SaveTrial(record);
            if (result.AlreadyUsed)
                _log.Info("Пробный доступ уже использован", result.Message);
            return false;
        }
        catch (Exception ex)
        {
            // A failed request records Unavailable rather than Used, so it does not start the
            // 24-hour cooldown.
            record.State = TrialState.Unavailable;
            SaveTrial(record);
            _log.Warning("Не удалось запросить пробный доступ", ex.Message);
            return false;
        }
    }

    public TrialRecord LoadTrial()
    {
        try
        {
            // A missing, unreadable, malformed or null-valued file yields a fresh default record,
            // so callers never see a file or JSON error.
            if (!File.Exists(AppPaths.TrialFile)) return new TrialRecord();
            return JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(AppPaths.TrialFile)) ?? new TrialRecord();
        }
        catch
        {
            return new TrialRecord();
        }
    }

    private static void SaveTrial(TrialRecord record)
    {
        try
        {
            // Errors are swallowed, so a failed write silently loses the trial state and its
            // cooldown time.
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(AppPaths.TrialFile, JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public async Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _cloud.ActivateLicenseAsync(key, cancellationToken).ConfigureAwait(false);
            if (!result.Ok || result.License is null)
            {
                if (result.ErrorCode == "network_error")
                    _log.Warning("Сервер лицензий недоступен", result.Message);
                return new LicenseActivationResult(false, result.Message, result.ErrorCode, null);
            }

            // Success only replaces the in-memory license.
            var payload = Map(result.License);
            CurrentLicense = payload;
            _log.Info("Лицензия активирована", "ID " + payload.LicenseId + "; cloud=" + (result.Origin ?? "unknown"));
            return new LicenseActivationResult(true, result.Message, null, payload);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the cancellation did not come from the caller's token. A
            // caller-requested cancellation fails this filter and lands in the general catch
            // below.
            return new LicenseActivationResult(false, "Сервер лицензий не ответил вовремя.", "timeout", null);
        }
        catch (Exception ex)
        {
            _log.Error("Ошибка активации лицензии", ex);
            return new LicenseActivationResult(false, "Не удалось завершить активацию.", "activation_error", null);
        }
    }

    /// <summary>Проверка подписки у сервера (сброс ключа / деактивация / истечение срока).</summary>
    public async Task<LicenseOnlineCheckResult> CheckCurrentLicenseOnlineAsync(CancellationToken cancellationToken = default)
    {
        var license = CurrentLicense;
        // An expired cached license is cleared locally without contacting the server.
        if (license?.ExpiresAt is { } deadline && deadline <= DateTimeOffset.UtcNow)
        {
            ClearLocalLicense("срок лицензии истёк");
            return new LicenseOnlineCheckResult(LicenseOnlineState.Invalid,
                "Срок действия подписки истёк. Введите действующий ключ.", "expired");
        }

        // When nothing is cached, a local load fills license through the out parameter; a failed
        // load ends the check here.
        if (license is null && !TryLoadLocalLicense(out license))
            return new LicenseOnlineCheckResult(LicenseOnlineState.Invalid,
                "Локальная лицензия отсутствует или недействительна.", "local_license_missing");

        try
        {
            var result = await _cloud.CheckLicenseStatusAsync(license!.LicenseId, cancellationToken).ConfigureAwait(false);
            if (result.Ok && result.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
                return new LicenseOnlineCheckResult(LicenseOnlineState.Active, "Лицензия активна.", null);

            var code = result.ErrorCode;
            // These codes mean the server definitively rejected the license, so the local copy is
            // deleted. Codes not listed, and an empty code, give Unavailable and keep the license.
            if (code is "revoked" or "expired" or "device_reset" or "device_mismatch" or "license_not_found" or "wrong_product")
            {
                ClearLocalLicense(code);
                var userMessage = code switch
                {
                    "revoked" => "Лицензия заблокирована владельцем. Введите действующий ключ.",
                    "expired" => "Срок действия подписки истёк. Введите новый ключ.",
                    "device_reset" => "Привязка ключа к компьютеру была сброшена. Выполните активацию снова.",
                    "device_mismatch" => "Ключ привязан к другому компьютеру. Выполните активацию действующим ключом.",
                    _ => "Лицензия больше не активна. Введите действующий ключ."
                };
                return new LicenseOnlineCheckResult(LicenseOnlineState.Invalid, userMessage, code);
            }

            _log.Warning("Сервер лицензий не подтвердил статус", result.Message);
            // A missing error code is reported as status_unavailable.
            return new LicenseOnlineCheckResult(LicenseOnlineState.Unavailable, result.Message, code ?? "status_unavailable");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new LicenseOnlineCheckResult(LicenseOnlineState.Unavailable,
                "Сервер лицензий не ответил вовремя.", "timeout");
        }
        catch (Exception ex)
        {
            _log.Warning("Онлайн-проверка лицензии недоступна", ex.Message);
            return new LicenseOnlineCheckResult(LicenseOnlineState.Unavailable,
                "Нет связи с сервером лицензий.", "network_error");
        }
    }

    public string GetSubscriptionDisplayText()
    {
        var license = CurrentLicense;
        if (license is null) return "Подписка: —";
        if (license.ExpiresAt is not { } expires) return "Подписка: бессрочно";
        if (!license.Trial)
            return $"Подписка до {expires.ToLocalTime():dd.MM.yyyy HH:mm}";

        // Hours are truncated: 2 h 30 min shows as 2 h. Under an hour, minutes are floored to at
        // least 1, so 30 seconds left still shows 1 min.
        var remaining = expires - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero) return "Пробный доступ завершён";
        return remaining.TotalHours >= 1
            ? $"Пробный PRO: осталось {(int)remaining.TotalHours} ч"
            : $"Пробный PRO: осталось {Math.Max(1, (int)remaining.TotalMinutes)} мин";
    }

    public void ClearLocalLicense(string reason)
    {
        // Cleared before the delete, so the session loses the license even if deletion fails. In
        // that case the file stays and a later local load may accept it again.
        CurrentLicense = null;
        try
        {
            if (File.Exists(AppPaths.LicenseFile)) File.Delete(AppPaths.LicenseFile);
            _log.Warning("Локальная лицензия сброшена", reason);
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось удалить локальную лицензию", ex.Message);
        }
    }

    private static LicenseTokenPayload Map(MelbeVelCloudBridge.CloudLicensePayload license)
    {
        // Trial and Tier are set through the initializer, since the constructor takes only the
        // other six fields.
        return new LicenseTokenPayload(
            license.LicenseId,
            license.Edition,
            license.Product,
            license.DeviceHash,
            license.IssuedAt,
            license.ExpiresAt)
        {
            Trial = license.Trial,
            Tier = license.Tier,
        };
    }
}
