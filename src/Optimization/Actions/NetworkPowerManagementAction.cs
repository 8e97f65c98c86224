/*
 * Turns off Selective Suspend and D0 packet coalescing on the active network adapter, but only for
 * features the driver supports that are currently Enabled. ApplyAsync requires administrator
 * rights and captures a NetworkTuningSnapshot. It passes SetPowerManagementAsync "Disabled" for
 * each feature to change and null for the other. If that call fails, TryRollbackAsync writes the
 * captured values back. RestoreAsync validates the saved snapshot and makes the same call with the
 * saved values of the supported features.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class NetworkPowerManagementAction : IOptimizationAction
{
    public string Id => "network-power-latency";

    public string DisplayName => "Энергосбережение сетевого адаптера";

    public async Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        if (!context.GetRequiredService<AdminService>().IsAdministrator)
        {
            return new ActionApplyResult(false, false,
                "Нужны права администратора для изменения параметров сетевого адаптера.", new JsonObject());
        }

        var service = context.GetRequiredService<NetworkTuningService>();
        var adapterName = NetworkTuningService.FindActiveAdapterName();
        if (string.IsNullOrWhiteSpace(adapterName))
        {
            return new ActionApplyResult(false, false,
                "Активный сетевой адаптер не найден.", new JsonObject());
        }

        var snapshot = await service.CaptureAsync(adapterName, cancellationToken);
        var json = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
        // A failed capture is reported as a failure, unlike the skip case below.
        if (!snapshot.Captured)
        {
            return new ActionApplyResult(false, false,
                "Снимок сетевого адаптера получить не удалось.", json);
        }

        // Example: Selective Suspend supported and "Enabled", with coalescing unsupported, gives
        // "Disabled" and null. Only Selective Suspend is requested.
        var selectiveValue = snapshot.SelectiveSuspendSupported && IsEnabled(snapshot.SelectiveSuspend)
            ? "Disabled"
            : null;
        var packetCoalescingValue = snapshot.D0PacketCoalescingSupported && IsEnabled(snapshot.D0PacketCoalescing)
            ? "Disabled"
            : null;
        // Both values null means nothing is on, so the service is not called.
        if (selectiveValue is null && packetCoalescingValue is null)
        {
            return new ActionApplyResult(true, false,
                "Поддерживаемые функции энергосбережения уже выключены либо отсутствуют.", json);
        }

        var result = await service.SetPowerManagementAsync(
            adapterName,
            selectiveValue,
            packetCoalescingValue,
            cancellationToken);

        if (!result.Success)
        {
            // The rollback shares the apply's token. Its errors are only logged as a warning, so
            // the original failure result is still returned.
            await TryRollbackAsync(context, service, snapshot, cancellationToken);
        }

        return new ActionApplyResult(result.Success, result.Success, result.Message, json);
    }

    public async Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var previous = JsonSerializer.Deserialize<NetworkTuningSnapshot>(snapshot)
                            ?? throw new InvalidDataException("Не удалось прочитать снимок энергосбережения адаптера.");
            ValidateSnapshot(previous);

            // Unsupported features get null. A supported feature gets its captured value, which
            // may rewrite a setting the apply left unchanged.
            var selectiveValue = previous.SelectiveSuspendSupported ? previous.SelectiveSuspend : null;
            var packetCoalescingValue = previous.D0PacketCoalescingSupported ? previous.D0PacketCoalescing : null;
            var result = await context.GetRequiredService<NetworkTuningService>().SetPowerManagementAsync(
                previous.AdapterName,
                selectiveValue,
                packetCoalescingValue,
                cancellationToken);

            return new ActionRestoreResult(result.Success, result.Message);
        }
        catch (Exception exception)
        {
            context.Log.Error("Не удалось восстановить энергосбережение сетевого адаптера", exception);
            return new ActionRestoreResult(false, exception.Message);
        }
    }

    /// <summary>
    /// Matches "Enabled" case-insensitively. Any other value, such as "Disabled", counts as off.
    /// </summary>
    private static bool IsEnabled(string value)
        => value.Equals("Enabled", StringComparison.OrdinalIgnoreCase);

    private static void ValidateSnapshot(NetworkTuningSnapshot snapshot)
    {
        // Throws for an uncaptured snapshot, a missing adapter name or an adapter no longer known.
        // RestoreAsync's catch turns these into a failed result.
        if (!snapshot.Captured || string.IsNullOrWhiteSpace(snapshot.AdapterName))
        {
            throw new InvalidDataException("Резервная копия энергосбережения адаптера неполна.");
        }
        if (!NetworkTuningService.IsKnownAdapter(snapshot.AdapterName))
        {
            throw new InvalidDataException("Сетевой адаптер из резервной копии больше не найден.");
        }
    }

    private static async Task TryRollbackAsync(
        OptimizationContext context,
        NetworkTuningService service,
        NetworkTuningSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        try
        {
            // Passes the same arguments RestoreAsync builds from a snapshot, so rollback and
            // restore leave the adapter alike.
            await service.SetPowerManagementAsync(
                snapshot.AdapterName,
                snapshot.SelectiveSuspendSupported ? snapshot.SelectiveSuspend : null,
                snapshot.D0PacketCoalescingSupported ? snapshot.D0PacketCoalescing : null,
                cancellationToken);
        }
        catch (Exception exception)
        {
            context.Log.Warning("Не удалось полностью откатить параметры сетевого адаптера", exception.Message);
        }
    }
}
