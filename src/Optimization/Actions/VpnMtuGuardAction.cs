/*
 * Checks an active VPN tunnel and lowers its IPv4 MTU only when a reliable DF test asks for a
 * smaller value. ApplyAsync first requires administrator rights. NetworkDiagnosticsService finds
 * the tunnel and measures the path MTU, and NetworkTuningService writes the new value. A
 * VpnMtuActionSnapshot records the adapter, the original MTU, the measured and applied values and
 * the test target, and it goes back with every result after the measurement. RestoreAsync reads
 * that snapshot and writes OriginalMtu back, but only when the snapshot is complete, the value is
 * in range and the adapter still exists.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

/// <summary>
/// Проверяет активный VPN DF/MTU-тестированием и, если надёжный результат показывает меньший path MTU,
/// снижает IPv4 MTU туннеля. Исходное значение сохраняется для отката.
/// </summary>
public sealed class VpnMtuGuardAction : IOptimizationAction
{
    public string Id => "vpn-mtu-guard";
    public string DisplayName => "VPN MTU Guard";

    public async Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        // Without admin rights the action fails before anything is measured, and it returns an
        // empty snapshot that RestoreAsync would reject.
        if (!context.GetRequiredService<AdminService>().IsAdministrator)
        {
            return new ActionApplyResult(false, false, "Для изменения MTU VPN-интерфейса нужны права администратора.", new JsonObject());
        }

        var diagnostics = context.GetRequiredService<NetworkDiagnosticsService>();
        var tuning = context.GetRequiredService<NetworkTuningService>();
        var vpn = await diagnostics.AnalyzeVpnAsync(cancellationToken);
        if (!vpn.Detected)
        {
            // No tunnel is not an error: the result is success, unchanged, and marked captured =
            // false.
            return new ActionApplyResult(true, false, "Активный VPN-туннель не найден. MTU не менялся.", new JsonObject
            {
                ["captured"] = false
            });
        }

        // A current MTU outside 1280–1500 is left alone. RestoreAsync accepts only the same range,
        // so no value outside it is ever captured for rollback.
        if (vpn.Ipv4Mtu is < 1280 or > 1500)
        {
            return new ActionApplyResult(true, false, $"VPN найден, но его IPv4 MTU ({vpn.Ipv4Mtu}) нельзя безопасно обработать автоматически.",
                new JsonObject
                {
                    ["captured"] = false,
                    ["adapterName"] = vpn.AdapterName
                });
        }

        var target = diagnostics.GetPreferredMtuTestTarget();
        var measurement = await diagnostics.MeasurePathMtuAsync(vpn, target, cancellationToken);
        // When the measurement gives no recommendation, the current MTU is used. This value then
        // fails the "lower than current" test below, so nothing changes.
        var appliedMtu = measurement.RecommendedMtuBytes ?? vpn.Ipv4Mtu;
        // The snapshot is built before the reliability checks, so the no-change results also carry
        // Captured = true and the original MTU. DetectedPathMtu is 0 when no path MTU was
        // measured.
        var snapshot = new VpnMtuActionSnapshot
        {
            Captured = true,
            AdapterName = vpn.AdapterName,
            OriginalMtu = vpn.Ipv4Mtu,
            DetectedPathMtu = measurement.PathMtuBytes ?? 0,
            AppliedMtu = appliedMtu,
            TestTarget = target
        };
        var snapshotNode = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();

        // An unstable measurement never changes the MTU, even when it suggests a smaller value.
        if (!measurement.Reliable)
        {
            return new ActionApplyResult(true, false,
                "DF/MTU-тест нестабилен. Оптимизатор не меняет MTU без надёжного контрольного результата.",
                snapshotNode);
        }

        // The action only ever lowers the MTU. For example, with a current MTU of 1420, a
        // recommendation of 1400 is applied, while a recommendation of 1420 or 1450 leaves the MTU
        // as it is.
        if (!measurement.SuggestChange || appliedMtu >= vpn.Ipv4Mtu)
        {
            return new ActionApplyResult(true, false,
                $"MTU-конфликт не обнаружен: текущий VPN MTU {vpn.Ipv4Mtu}, измеренный path MTU {measurement.PathMtuBytes}. Изменения не нужны.",
                snapshotNode);
        }

        var (success, message) = await tuning.SetIpv4MtuAsync(vpn.AdapterName, appliedMtu, cancellationToken);
        // After a failed write, the original value is written again. A failure of that rollback is
        // only logged, and the result still carries the first error message.
        if (!success)
        {
            try
            {
                await tuning.SetIpv4MtuAsync(vpn.AdapterName, vpn.Ipv4Mtu, cancellationToken);
            }
            catch (Exception rollbackException)
            {
                context.Log.Warning("Не удалось подтвердить откат VPN MTU после ошибки", rollbackException.Message);
            }
        }

        // The changed flag follows success: a failed write is reported as unchanged, even though
        // the rollback's own outcome is not checked.
        return new ActionApplyResult(success, success,
            success
                ? $"VPN MTU Guard: {vpn.Ipv4Mtu} → {appliedMtu} байт после DF-теста до {target}. {message}"
                : message,
            snapshotNode);
    }

    /// <summary>
    /// Every error, including a bad snapshot, is caught here, logged and returned as a failed
    /// restore rather than thrown.
    /// </summary>
    public async Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        try
        {
            var model = JsonSerializer.Deserialize<VpnMtuActionSnapshot>(snapshot)
                ?? throw new InvalidDataException("Не удалось прочитать резервную копию VPN MTU.");
            // This repeats ApplyAsync's 1280–1500 range, so a hand-edited or uncaptured snapshot
            // cannot push an arbitrary MTU.
            if (!model.Captured || string.IsNullOrWhiteSpace(model.AdapterName) || model.OriginalMtu is < 1280 or > 1500)
            {
                throw new InvalidDataException("Резервная копия VPN MTU неполна или содержит небезопасное значение.");
            }

            // A missing adapter counts as success, because there is no live setting left to
            // restore.
            if (!NetworkTuningService.IsKnownAdapter(model.AdapterName))
            {
                return new ActionRestoreResult(true, "VPN-интерфейс из резервной копии сейчас отсутствует; активного параметра для восстановления не найдено.");
            }

            var (success, message) = await context.GetRequiredService<NetworkTuningService>()
                .SetIpv4MtuAsync(model.AdapterName, model.OriginalMtu, cancellationToken);
            return new ActionRestoreResult(success,
                success ? $"Исходный VPN MTU {model.OriginalMtu} байт восстановлен для '{model.AdapterName}'." : message);
        }
        catch (Exception exception)
        {
            context.Log.Error("Не удалось восстановить VPN MTU", exception);
            return new ActionRestoreResult(false, exception.Message);
        }
    }
}
