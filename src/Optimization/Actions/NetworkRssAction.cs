/*
 * Enables Receive Side Scaling on the active network adapter when it reports RSS support and RSS
 * is currently off. ApplyAsync requires administrator rights, captures a NetworkTuningSnapshot
 * before the change and calls SetRssAsync with true. RestoreAsync validates that snapshot and
 * calls SetRssAsync with the saved enabled state for the same adapter.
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

public sealed class NetworkRssAction : IOptimizationAction
{
    public string Id => "network-rss";

    public string DisplayName => "Receive Side Scaling (RSS)";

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
        // A failed capture counts as a failure. The unsupported and already-enabled cases below
        // are successful skips.
        if (!snapshot.Captured)
        {
            return new ActionApplyResult(false, false,
                "Снимок сетевого адаптера получить не удалось.", json);
        }

        if (!snapshot.RssSupported)
        {
            return new ActionApplyResult(true, false,
                "Адаптер не сообщает поддержку RSS; действие пропущено.", json);
        }

        if (snapshot.RssEnabled)
        {
            return new ActionApplyResult(true, false,
                "RSS уже включён; системные параметры не изменялись.", json);
        }

        // A failed call is returned with its message and no rollback attempt.
        var result = await service.SetRssAsync(adapterName, true, cancellationToken);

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
                            ?? throw new InvalidDataException("Не удалось прочитать снимок RSS.");
            ValidateSnapshot(previous);

            // Writes the captured state back as it was. That is false for a snapshot taken while
            // RSS was off, the one case in which apply changed something.
            var result = await context.GetRequiredService<NetworkTuningService>().SetRssAsync(
                previous.AdapterName,
                previous.RssEnabled,
                cancellationToken);

            return new ActionRestoreResult(result.Success, result.Message);
        }
        catch (Exception exception)
        {
            context.Log.Error("Не удалось восстановить RSS", exception);
            return new ActionRestoreResult(false, exception.Message);
        }
    }

    private static void ValidateSnapshot(NetworkTuningSnapshot snapshot)
    {
        // Unlike the power-management check, RssSupported must also be true. Anything thrown here
        // lands in RestoreAsync's catch and becomes a failed restore.
        if (!snapshot.Captured || !snapshot.RssSupported || string.IsNullOrWhiteSpace(snapshot.AdapterName))
        {
            throw new InvalidDataException("Резервная копия RSS неполна.");
        }
        if (!NetworkTuningService.IsKnownAdapter(snapshot.AdapterName))
        {
            throw new InvalidDataException("Сетевой адаптер из резервной копии больше не найден.");
        }
    }
}
