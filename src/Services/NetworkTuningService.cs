/*
 * Reads and changes per-adapter Windows network settings (RSS, power management, checksum offload,
 * interrupt moderation and IPv4 MTU) by building PowerShell scripts and running each one in a
 * separate powershell.exe process. Capture methods first check that the adapter exists, then have
 * the script print one compressed JSON object, which is deserialized into a snapshot; failures
 * come back as snapshots with Error set instead of as exceptions. Set methods throw if the adapter
 * is gone, pass only recognized values to the cmdlet, and return a success flag with a user-facing
 * message, logging on success. Static helpers pick an active adapter and check whether an adapter
 * exists or is Ethernet.
 */
using System.Net.NetworkInformation;
using AlveRex.Core;
using AlveRex.Models;
using System.Text.Json;

namespace AlveRex.Services;

public sealed class NetworkTuningService(LogService log)
{
    /// <summary>
    /// Case-insensitive binding lets the keys of the PowerShell hashtable map onto the snapshot
    /// properties however their casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly LogService _log = log;

    public async Task<NetworkTuningSnapshot> CaptureAsync(string adapterName, CancellationToken cancellationToken = default)
    {
        // An unknown name gives back an error snapshot without starting PowerShell, whereas the
        // Set methods throw through ValidateAdapter in the same case.
        if (!IsKnownAdapter(adapterName))
        {
            return new NetworkTuningSnapshot { AdapterName = adapterName, Error = "Сетевой адаптер не найден." };
        }

        // Doubling single quotes keeps the name inside a single-quoted PowerShell literal, so
        // "Net'1" becomes 'Net''1' and cannot end the string early.
        string escapedName = EscapePowerShellLiteral(adapterName);
        // The $$ raw string leaves single braces as literal PowerShell hashtable and block braces,
        // and only {{...}} interpolates. Each probe has its own try, so a failed RSS query still
        // lets the power query run, and both errors are joined with " | ". Fields that a failing
        // or blank probe does not overwrite keep their defaults: false and 'Unsupported'.
        string script = $$"""
$ErrorActionPreference = 'Stop'
$name = '{{escapedName}}'
$result = [ordered]@{
    Captured = $true
    AdapterName = $name
    RssSupported = $false
    RssEnabled = $false
    SelectiveSuspendSupported = $false
    SelectiveSuspend = 'Unsupported'
    D0PacketCoalescingSupported = $false
    D0PacketCoalescing = 'Unsupported'
    Error = ''
}

try {
    $rss = Get-NetAdapterRss -Name $name -ErrorAction Stop
    $result.RssSupported = $true
    $result.RssEnabled = [bool]$rss.Enabled
} catch {
    $result.Error = "RSS: $($_.Exception.Message)"
}

try {
    $pm = Get-NetAdapterPowerManagement -Name $name -ErrorAction Stop
    $ss = [string]$pm.SelectiveSuspend
    $d0 = [string]$pm.D0PacketCoalescing
    if (-not [string]::IsNullOrWhiteSpace($ss) -and $ss -ne 'Unsupported') {
        $result.SelectiveSuspendSupported = $true
        $result.SelectiveSuspend = $ss
    }
    if (-not [string]::IsNullOrWhiteSpace($d0) -and $d0 -ne 'Unsupported') {
        $result.D0PacketCoalescingSupported = $true
        $result.D0PacketCoalescing = $d0
    }
} catch {
    if ([string]::IsNullOrWhiteSpace($result.Error)) {
        $result.Error = "Power: $($_.Exception.Message)"
    } else {
        $result.Error += " | Power: $($_.Exception.Message)"
    }
}

$result | ConvertTo-Json -Compress
""";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);
        // A failed process and empty output are both treated as failure, and standard error is
        // preferred over the generic message.
        if (!result.Success || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            string error = string.IsNullOrWhiteSpace(result.StandardError)
                ? "Не удалось прочитать параметры сетевого адаптера."
                : result.StandardError;
            _log.Warning("Не удалось прочитать сетевые параметры", error);
            return new NetworkTuningSnapshot { AdapterName = adapterName, Error = error };
        }

        try
        {
            // Deserialize returns null for a JSON null document, so that case gets its own error
            // snapshot; malformed JSON throws and is handled below.
            return JsonSerializer.Deserialize<NetworkTuningSnapshot>(result.StandardOutput, JsonOptions)
                   ?? new NetworkTuningSnapshot { AdapterName = adapterName, Error = "PowerShell вернул пустой снимок." };
        }
        catch (Exception exception)
        {
            _log.Warning("Не удалось разобрать сетевой снимок", exception.Message);
            return new NetworkTuningSnapshot { AdapterName = adapterName, Error = exception.Message };
        }
    }

    public async Task<(bool Success, string Message)> SetRssAsync(string adapterName, bool enabled, CancellationToken cancellationToken = default)
    {
        // ValidateAdapter throws InvalidOperationException rather than returning a failure tuple,
        // so callers must expect an exception here.
        ValidateAdapter(adapterName);
        string escapedName = EscapePowerShellLiteral(adapterName);
        // The flag is written into the script as a PowerShell boolean literal.
        string value = enabled ? "$true" : "$false";
        // -NoRestart leaves the adapter running, which is why the success messages recommend a
        // reboot.
        string script = $"$ErrorActionPreference = 'Stop'\r\n$name = '{escapedName}'\r\nSet-NetAdapterRss -Name $name -Enabled {value} -NoRestart -Confirm:$false -ErrorAction Stop";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);

        if (!result.Success)
        {
            return (false, NormalizePowerShellError(result, "Windows не разрешила изменить RSS."));
        }

        // Passing false is reported as restoring the original state and not as disabling.
        _log.Success(enabled ? "RSS включён" : "RSS восстановлен", adapterName);
        return (true, enabled
            ? "RSS включён. Для гарантированного применения рекомендуется перезагрузка."
            : "Исходное состояние RSS восстановлено. Для гарантированного применения рекомендуется перезагрузка.");
    }

    public async Task<(bool Success, string Message)> SetPowerManagementAsync(string adapterName, string? selectiveSuspend, string? d0PacketCoalescing, CancellationToken cancellationToken = default)
    {
        ValidateAdapter(adapterName);
        // Only values that NormalizeSetting recognizes become arguments. For example, "enabled"
        // gives "-SelectiveSuspend Enabled", while null or "Unsupported" is left out.
        List<string> arguments = new();

        string? normalizedSelectiveSuspend = NormalizeSetting(selectiveSuspend);
        if (normalizedSelectiveSuspend is not null)
        {
            arguments.Add($"-SelectiveSuspend {normalizedSelectiveSuspend}");
        }

        string? normalizedD0 = NormalizeSetting(d0PacketCoalescing);
        if (normalizedD0 is not null)
        {
            arguments.Add($"-D0PacketCoalescing {normalizedD0}");
        }

        // When neither setting is usable, the method reports success without running PowerShell.
        if (arguments.Count == 0)
        {
            return (true, "Поддерживаемые параметры энергосбережения отсутствуют; изменения не требуются.");
        }

        string escapedName = EscapePowerShellLiteral(adapterName);
        string argumentText = string.Join(" ", arguments);
        string script = $"$ErrorActionPreference = 'Stop'\r\n$name = '{escapedName}'\r\nSet-NetAdapterPowerManagement -Name $name {argumentText} -NoRestart -Confirm:$false -ErrorAction Stop";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);

        if (!result.Success)
        {
            return (false, NormalizePowerShellError(result, "Windows не разрешила изменить энергосбережение адаптера."));
        }

        _log.Success("Параметры энергосбережения сетевого адаптера обновлены", adapterName);
        return (true, "Параметры адаптера обновлены. Для гарантированного применения рекомендуется перезагрузка.");
    }

    /// <summary>
    /// Follows the same capture pattern as CaptureAsync, but failures are not logged, and the error
    /// text may come from standard output through NormalizePowerShellError.
    /// </summary>
    public async Task<NetworkChecksumOffloadSnapshot> CaptureChecksumOffloadAsync(string adapterName, CancellationToken cancellationToken = default)
    {
        if (!IsKnownAdapter(adapterName))
        {
            return new NetworkChecksumOffloadSnapshot { AdapterName = adapterName, Error = "Сетевой адаптер не найден." };
        }

        string escaped = EscapePowerShellLiteral(adapterName);
        // Supported turns true only after the cmdlet succeeds, and any of the five fields that
        // come back blank keep 'Unsupported'.
        string script = $$"""
$ErrorActionPreference = 'Stop'
$name = '{{escaped}}'
$result = [ordered]@{
    Captured = $true
    AdapterName = $name
    Supported = $false
    IpIPv4Enabled = 'Unsupported'
    TcpIPv4Enabled = 'Unsupported'
    TcpIPv6Enabled = 'Unsupported'
    UdpIPv4Enabled = 'Unsupported'
    UdpIPv6Enabled = 'Unsupported'
    Error = ''
}
try {
    $c = Get-NetAdapterChecksumOffload -Name $name -ErrorAction Stop
    $result.Supported = $true
    foreach ($field in @('IpIPv4Enabled','TcpIPv4Enabled','TcpIPv6Enabled','UdpIPv4Enabled','UdpIPv6Enabled')) {
        $value = [string]$c.$field
        if (-not [string]::IsNullOrWhiteSpace($value)) { $result[$field] = $value }
    }
} catch {
    $result.Error = $_.Exception.Message
}
$result | ConvertTo-Json -Compress
""";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);
        if (!result.Success || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return new NetworkChecksumOffloadSnapshot
            {
                AdapterName = adapterName,
                Error = NormalizePowerShellError(result, "Не удалось прочитать checksum offload.")
            };
        }

        try
        {
            return JsonSerializer.Deserialize<NetworkChecksumOffloadSnapshot>(result.StandardOutput, JsonOptions)
                ?? new NetworkChecksumOffloadSnapshot { AdapterName = adapterName, Error = "PowerShell вернул пустой снимок." };
        }
        catch (Exception exception)
        {
            return new NetworkChecksumOffloadSnapshot { AdapterName = adapterName, Error = exception.Message };
        }
    }

    /// <summary>
    /// The snapshot is the captured state. When enableRecommended is true, each recognized
    /// direction is set to RxTxEnabled; when false, the captured values are reapplied. For example,
    /// with TcpIPv4Enabled "TxEnabled" and UdpIPv6Enabled "Unsupported", true sends only
    /// "-TcpIPv4Enabled RxTxEnabled" and false sends "-TcpIPv4Enabled TxEnabled".
    /// </summary>
    public async Task<(bool Success, string Message)> SetChecksumOffloadAsync(NetworkChecksumOffloadSnapshot snapshot, bool enableRecommended, CancellationToken cancellationToken = default)
    {
        ValidateAdapter(snapshot.AdapterName);
        // A snapshot whose capture failed has Supported false, so nothing is changed and success
        // is reported.
        if (!snapshot.Supported)
        {
            return (true, "Checksum offload не поддерживается адаптером.");
        }

        string escaped = EscapePowerShellLiteral(snapshot.AdapterName);
        List<string> arguments = new();
        foreach ((string Parameter, string Current) item in new[]
        {
            ("IpIPv4Enabled", snapshot.IpIPv4Enabled),
            ("TcpIPv4Enabled", snapshot.TcpIPv4Enabled),
            ("TcpIPv6Enabled", snapshot.TcpIPv6Enabled),
            ("UdpIPv4Enabled", snapshot.UdpIPv4Enabled),
            ("UdpIPv6Enabled", snapshot.UdpIPv6Enabled)
        })
        {
            string? value = enableRecommended ? RecommendedDirection(item.Current) : NormalizeDirection(item.Current);
            if (value is not null)
            {
                arguments.Add($"-{item.Parameter} {value}");
            }
        }

        if (arguments.Count == 0)
        {
            return (true, "Поддерживаемые checksum offload параметры отсутствуют.");
        }

        string argumentText = string.Join(" ", arguments);
        // Out-Null discards the cmdlet output, so any text left on standard output comes from
        // errors and can be shown by NormalizePowerShellError.
        ProcessResult result = await RunPowerShellAsync($"$ErrorActionPreference = 'Stop'\r\nSet-NetAdapterChecksumOffload -Name '{escaped}' {argumentText} -NoRestart -Confirm:$false -ErrorAction Stop | Out-Null", cancellationToken);
        if (!result.Success)
        {
            return (false, NormalizePowerShellError(result, "Windows не разрешила изменить checksum offload."));
        }

        _log.Success(enableRecommended ? "Checksum offload включён" : "Checksum offload восстановлен", snapshot.AdapterName);
        return (true, enableRecommended
            ? "Checksum offload включён для поддерживаемых IPv4/IPv6 TCP/UDP направлений."
            : "Исходные параметры checksum offload восстановлены.");
    }

    public async Task<NetworkInterruptModerationSnapshot> CaptureInterruptModerationAsync(string adapterName, CancellationToken cancellationToken = default)
    {
        if (!IsKnownAdapter(adapterName))
        {
            return new NetworkInterruptModerationSnapshot { AdapterName = adapterName, Error = "Сетевой адаптер не найден." };
        }

        string escaped = EscapePowerShellLiteral(adapterName);
        // When several properties match, only the first is read, and an array RegistryValue is
        // reduced to its first element. If nothing matches, Supported stays false and
        // RegistryValue stays empty.
        string script = $$"""
$ErrorActionPreference = 'Stop'
$name = '{{escaped}}'
$result = [ordered]@{ Captured = $true; AdapterName = $name; Supported = $false; RegistryValue = ''; Error = '' }
try {
    $p = Get-NetAdapterAdvancedProperty -Name $name -RegistryKeyword '*InterruptModeration' -AllProperties -ErrorAction Stop | Select-Object -First 1
    if ($null -ne $p) {
        $result.Supported = $true
        if ($p.RegistryValue -is [System.Array]) { $result.RegistryValue = [string]$p.RegistryValue[0] }
        else { $result.RegistryValue = [string]$p.RegistryValue }
    }
} catch { $result.Error = $_.Exception.Message }
$result | ConvertTo-Json -Compress
""";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);
        if (!result.Success || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return new NetworkInterruptModerationSnapshot
            {
                AdapterName = adapterName,
                Error = NormalizePowerShellError(result, "Не удалось прочитать Interrupt Moderation.")
            };
        }

        try
        {
            return JsonSerializer.Deserialize<NetworkInterruptModerationSnapshot>(result.StandardOutput, JsonOptions)
                ?? new NetworkInterruptModerationSnapshot { AdapterName = adapterName, Error = "PowerShell вернул пустой снимок." };
        }
        catch (Exception exception)
        {
            return new NetworkInterruptModerationSnapshot { AdapterName = adapterName, Error = exception.Message };
        }
    }

    public async Task<(bool Success, string Message)> SetInterruptModerationAsync(string adapterName, string registryValue, CancellationToken cancellationToken = default)
    {
        ValidateAdapter(adapterName);
        // Only "0" or "1" is accepted, and this check runs after ValidateAdapter, so an unknown
        // adapter throws before a bad value is rejected.
        if (registryValue is not ("0" or "1"))
        {
            return (false, "Недопустимое значение Interrupt Moderation.");
        }

        string escaped = EscapePowerShellLiteral(adapterName);
        ProcessResult result = await RunPowerShellAsync(
            $"$ErrorActionPreference = 'Stop'\r\nSet-NetAdapterAdvancedProperty -Name '{escaped}' -RegistryKeyword '*InterruptModeration' -RegistryValue '{registryValue}' -NoRestart -Confirm:$false -ErrorAction Stop | Out-Null",
            cancellationToken);
        if (!result.Success)
        {
            return (false, NormalizePowerShellError(result, "Windows не разрешила изменить Interrupt Moderation."));
        }

        // "0" is reported as disabling moderation, and "1" as restoring the original state.
        _log.Success(registryValue == "0" ? "Interrupt Moderation отключена" : "Interrupt Moderation восстановлена", adapterName);
        return (true, registryValue == "0"
            ? "Interrupt Moderation отключена для минимальной задержки NIC. Нагрузка на CPU может вырасти."
            : "Исходное состояние Interrupt Moderation восстановлено.");
    }

    /// <summary>
    /// The name must match case-insensitively and the interface type must be Ethernet; any
    /// exception while listing interfaces gives false.
    /// </summary>
    public static bool IsEthernetAdapter(string adapterName)
    {
        if (string.IsNullOrWhiteSpace(adapterName)) return false;
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(adapter =>
                adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase)
                && adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
        }
        catch { return false; }
    }

    private static string? NormalizeDirection(string? value)
    {
        // "Unsupported" is matched case-insensitively here, but the switch below is
        // case-sensitive, so "rxtxenabled" maps to null and is skipped.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("Unsupported", StringComparison.OrdinalIgnoreCase)) return null;
        return value switch
        {
            "Disabled" => "Disabled",
            "TxEnabled" => "TxEnabled",
            "RxEnabled" => "RxEnabled",
            "RxTxEnabled" => "RxTxEnabled",
            _ => null
        };
    }

    /// <summary>
    /// Only directions that NormalizeDirection recognizes are changed. "Disabled" becomes
    /// "RxTxEnabled", while "Unsupported" or blank stays null and is not touched.
    /// </summary>
    private static string? RecommendedDirection(string current) => NormalizeDirection(current) is null ? null : "RxTxEnabled";

    public async Task<(bool Success, string Message)> SetIpv4MtuAsync(string adapterName, int mtu, CancellationToken cancellationToken = default)
    {
        ValidateAdapter(adapterName);
        // The range is inclusive, so 1280 and 1500 pass while 1279 is rejected without running
        // PowerShell.
        if (mtu is < 1280 or > 1500)
        {
            return (false, "Безопасный диапазон VPN MTU в оптимизаторе ограничен 1280–1500 байт.");
        }

        string escapedName = EscapePowerShellLiteral(adapterName);
        // After setting the value, the script reads back NlMtuBytes from the first IPv4 interface
        // and throws if it differs. That makes the process fail, so a value the system did not
        // keep is reported as failure. The doubled braces produce literal PowerShell braces in
        // this regular interpolated string.
        string script = $"$ErrorActionPreference = 'Stop'\r\n$name = '{escapedName}'\r\nSet-NetIPInterface -InterfaceAlias $name -AddressFamily IPv4 -NlMtuBytes {mtu} -Confirm:$false -ErrorAction Stop\r\n$actual = Get-NetIPInterface -InterfaceAlias $name -AddressFamily IPv4 -ErrorAction Stop | Select-Object -First 1 -ExpandProperty NlMtuBytes\r\nif ([int]$actual -ne {mtu}) {{ throw \"MTU readback mismatch: $actual\" }}\r\n\"MTU=$actual\"";
        ProcessResult result = await RunPowerShellAsync(script, cancellationToken);

        if (!result.Success)
        {
            return (false, NormalizePowerShellError(result, "Windows не разрешила изменить MTU VPN-интерфейса."));
        }

        _log.Success("MTU VPN-интерфейса обновлён", $"{adapterName}: {mtu}");
        return (true, $"MTU интерфейса '{adapterName}' установлен на {mtu} байт. Переподключите VPN, если клиент пересоздаёт туннель.");
    }

    /// <summary>
    /// Возвращает первый работающий сетевой адаптер с шлюзом по умолчанию.
    /// Предпочитает Ethernet, затем более быстрые адаптеры, и отсекает VPN, loopback и туннели.
    /// </summary>
    public static string? FindActiveAdapterName()
    {
        try
        {
            // Sorting true first by descending order puts Ethernet ahead, then higher Speed, then
            // name as a tie-break. For example, Wi-Fi at 866 Mbps and Ethernet at 100 Mbps, both
            // with gateways, give the Ethernet adapter.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(IsUsable)
                .Where(HasDefaultGateway)
                .OrderByDescending(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .ThenByDescending(adapter => adapter.Speed)
                .ThenBy(adapter => adapter.Name)
                .Select(adapter => adapter.Name)
                .FirstOrDefault();
        }
        catch
        {
            // Any exception while listing interfaces gives null, the same result as when no
            // adapter qualifies.
            return null;
        }
    }

    /// <summary>
    /// Проверяет, что в системе присутствует адаптер с таким именем,
    /// даже если он находится в состоянии Down и не имеет шлюза.
    /// </summary>
    public static bool IsKnownAdapter(string adapterName)
    {
        if (string.IsNullOrWhiteSpace(adapterName)) return false;
        try
        {
            // Unlike FindActiveAdapterName, this applies no status, type or gateway filter.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(adapter => adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    private static bool IsUsable(NetworkInterface adapter)
    {
        // The adapter must be Up, must not be a loopback or tunnel interface, and must not be
        // flagged by NetworkDiagnosticsService.LooksLikeVpn.
        if (adapter.OperationalStatus != OperationalStatus.Up) return false;
        if (adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) return false;
        return !NetworkDiagnosticsService.LooksLikeVpn(adapter);
    }

    private static bool HasDefaultGateway(NetworkInterface adapter)
    {
        try
        {
            return adapter.GetIPProperties().GatewayAddresses
                .Any(item => item.Address is not null
                    && !item.Address.Equals(System.Net.IPAddress.Any)
                    && !item.Address.Equals(System.Net.IPAddress.IPv6Any));
        }
        catch
        {
            // An adapter whose IP properties cannot be read is dropped from the candidates.
            return false;
        }
    }

    private static async Task<ProcessResult> RunPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        // Encoding the script for -EncodedCommand avoids quoting it on the command line. NoProfile
        // and NonInteractive keep profiles and prompts out of the run, and each script gets a
        // 20-second limit.
        string encoded = ProcessRunner.EncodePowerShell(script);
        return await ProcessRunner.RunAsync(
            "powershell.exe",
            $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            TimeSpan.FromSeconds(20),
            cancellationToken);
    }

    private static void ValidateAdapter(string adapterName)
    {
        // Every Set method calls this first, so a missing adapter stops the change before any
        // script is built.
        if (!IsKnownAdapter(adapterName))
        {
            throw new InvalidOperationException("Сетевой адаптер из резервной копии больше не существует.");
        }
    }

    private static string EscapePowerShellLiteral(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Only Enabled and Disabled pass, matched case-insensitively and returned in canonical casing;
    /// everything else, including null, gives null.
    /// </summary>
    private static string? NormalizeSetting(string? value)
    {
        if (value is null) return null;
        if (value.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) return "Enabled";
        if (value.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) return "Disabled";
        return null;
    }

    private static string NormalizePowerShellError(ProcessResult result, string fallback)
    {
        // Trimmed standard error comes first, then trimmed standard output, and the fallback is
        // used only when both are blank.
        if (!string.IsNullOrWhiteSpace(result.StandardError)) return result.StandardError.Trim();
        if (!string.IsNullOrWhiteSpace(result.StandardOutput)) return result.StandardOutput.Trim();
        return fallback;
    }
}
