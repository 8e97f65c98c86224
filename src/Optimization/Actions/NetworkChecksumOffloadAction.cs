/*
 * Turns on checksum offload for the active physical network adapter when the driver supports it
 * and at least one settable direction is not already RxTxEnabled. ApplyAsync requires
 * administrator rights and captures the adapter's current settings through NetworkTuningService.
 * It stores that pre-change snapshot as JSON. SetChecksumOffloadAsync is called with true to
 * enable offload. It is also called with false and the captured snapshot, which both the failure
 * path and RestoreAsync use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class NetworkChecksumOffloadAction : IOptimizationAction
{
    public string Id => "network-checksum-offload";

    public string DisplayName => "Checksum Offload";

    public async Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        // Missing rights count as a failure rather than a skip, and return an empty snapshot.
        if (!context.GetRequiredService<AdminService>().IsAdministrator)
        {
            return new ActionApplyResult(false, false,
                "Нужны права администратора для настройки сетевого адаптера.", new JsonObject());
        }

        var service = context.GetRequiredService<NetworkTuningService>();
        var adapter = NetworkTuningService.FindActiveAdapterName();
        if (string.IsNullOrWhiteSpace(adapter))
        {
            return new ActionApplyResult(false, false,
                "Активный физический сетевой адаптер не найден.", new JsonObject());
        }

        var snapshot = await service.CaptureChecksumOffloadAsync(adapter, cancellationToken);
        // The snapshot is serialized before any change, so the stored node holds the original
        // state. A null result falls back to an empty object.
        var node = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
        if (!snapshot.Captured || !snapshot.Supported)
        {
            return new ActionApplyResult(true, false,
                "Адаптер не сообщает поддержку checksum offload; действие пропущено.", node);
        }

        // Keeps only directions the driver can set, dropping null, blank and "Unsupported" values
        // in any case. For example, IPv4 "RxTxEnabled", TCP IPv4 "TxEnabled" and the rest
        // "Unsupported" leave two values, one not fully enabled, so the action proceeds.
        var values = new[]
        {
            snapshot.IpIPv4Enabled,
            snapshot.TcpIPv4Enabled,
            snapshot.TcpIPv6Enabled,
            snapshot.UdpIPv4Enabled,
            snapshot.UdpIPv6Enabled
        }.Where(value => !string.IsNullOrWhiteSpace(value) &&
                         !value.Equals("Unsupported", StringComparison.OrdinalIgnoreCase))
        .ToArray();
        if (values.Length == 0)
        {
            return new ActionApplyResult(true, false,
                "Драйвер не предоставляет настраиваемые checksum offload направления.", node);
        }

        if (values.All(value =>
            value.Equals("RxTxEnabled", StringComparison.OrdinalIgnoreCase)))
        {
            return new ActionApplyResult(true, false,
                "Checksum offload уже включён во всех поддерживаемых направлениях.", node);
        }

        var result = await service.SetChecksumOffloadAsync(snapshot, true, cancellationToken);
        if (!result.Success)
        {
            // The rollback uses CancellationToken.None, so it is still attempted after
            // cancellation. Its result is discarded, and the original failure message is returned.
            await service.SetChecksumOffloadAsync(snapshot, false, CancellationToken.None);
        }

        // The same flag serves as both success and changed, so a failed apply reports no change.
        return new ActionApplyResult(
            result.Success,
            result.Success,
            result.Message,
            node);
    }

    public async Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var previous = JsonSerializer.Deserialize<NetworkChecksumOffloadSnapshot>(snapshot)
                            ?? throw new InvalidDataException("Не удалось прочитать снимок checksum offload.");
            // Snapshots from skipped applies have Captured or Supported false. They restore as
            // success with nothing written.
            if (!previous.Captured || !previous.Supported || string.IsNullOrWhiteSpace(previous.AdapterName))
            {
                return new ActionRestoreResult(true, "Изменений checksum offload для восстановления нет.");
            }
            if (!NetworkTuningService.IsKnownAdapter(previous.AdapterName))
            {
                throw new InvalidDataException("Сетевой адаптер из резервной копии больше не найден.");
            }

            var result = await context.GetRequiredService<NetworkTuningService>()
                .SetChecksumOffloadAsync(previous, false, cancellationToken);
            return new ActionRestoreResult(result.Success, result.Message);
        }
        catch (Exception exception)
        {
            // Any error, including an unreadable snapshot or a vanished adapter, is logged and
            // returned as a failed restore rather than thrown.
            context.Log.Error("Не удалось восстановить checksum offload", exception);
            return new ActionRestoreResult(false, exception.Message);
        }
    }
}
