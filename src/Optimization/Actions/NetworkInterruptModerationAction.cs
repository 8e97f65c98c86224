/*
 * Disables interrupt moderation on the active Ethernet adapter by setting its *InterruptModeration
 * value to "0" through NetworkTuningService. Apply needs administrator rights and skips
 * non-Ethernet adapters and drivers without the standard keyword. It acts only when the current
 * value is "0" or "1", so the saved value is one RestoreAsync accepts. RestoreAsync writes that
 * saved value back to the adapter name in the snapshot.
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

public sealed class NetworkInterruptModerationAction : IOptimizationAction
{
    public string Id => "network-interrupt-moderation";

    public string DisplayName => "Interrupt Moderation · low latency";

    public async Task<ActionApplyResult> ApplyAsync(
        OptimizationContext context,
        CancellationToken cancellationToken = default)
    {
        if (!context.GetRequiredService<AdminService>().IsAdministrator)
        {
            return new ActionApplyResult(false, false,
                "Нужны права администратора для настройки сетевого адаптера.", new JsonObject());
        }

        var service = context.GetRequiredService<NetworkTuningService>();
        var adapterName = NetworkTuningService.FindActiveAdapterName();
        if (string.IsNullOrWhiteSpace(adapterName))
        {
            return new ActionApplyResult(false, false,
                "Активный физический сетевой адаптер не найден.", new JsonObject());
        }

        // Non-Ethernet adapters are a successful skip, not a failure, and return an empty
        // snapshot.
        if (!NetworkTuningService.IsEthernetAdapter(adapterName))
        {
            return new ActionApplyResult(true, false,
                "Low-latency Interrupt Moderation применяется только к Ethernet; Wi-Fi оставлен без изменений.", new JsonObject());
        }
        var snapshot = await service.CaptureInterruptModerationAsync(adapterName, cancellationToken);
        var json = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
        if (!snapshot.Captured || !snapshot.Supported)
        {
            return new ActionApplyResult(true, false,
                "Драйвер адаптера не предоставляет стандартный *InterruptModeration; действие пропущено.", json);
        }

        // Any value other than "0" or "1", null included, ends the action without a change.
        // RestoreAsync rejects the same values, so only these two are ever written back.
        if (snapshot.RegistryValue is not ("0" or "1"))
        {
            return new ActionApplyResult(true, false,
                "Драйвер вернул нестандартное значение Interrupt Moderation; изменение пропущено ради гарантированного отката.", json);
        }

        // "0" is the disabled state named in the message, so there is nothing to do.
        if (snapshot.RegistryValue == "0")
        {
            return new ActionApplyResult(true, false,
                "Interrupt Moderation уже отключена.", json);
        }

        // A failed write is returned as is, with the pre-change snapshot and no rollback attempt.
        var result = await service.SetInterruptModerationAsync(adapterName, "0", cancellationToken);

        return new ActionApplyResult(
            result.Success,
            result.Success,
            result.Message,
            json);
    }

    public async Task<ActionRestoreResult> RestoreAsync(
        OptimizationContext context,
        JsonObject snapshot,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var previous = JsonSerializer.Deserialize<NetworkInterruptModerationSnapshot>(snapshot)
                            ?? throw new InvalidDataException("Не удалось прочитать снимок Interrupt Moderation.");
            // Skipped applies leave Captured or Supported false. Such snapshots restore as success
            // with nothing written.
            if (!previous.Captured || !previous.Supported || string.IsNullOrWhiteSpace(previous.AdapterName))
            {
                return new ActionRestoreResult(true, "Изменений Interrupt Moderation для восстановления нет.");
            }

            // A captured "1" restores by writing "1". An altered value such as "5" throws here and
            // becomes a failed restore through the catch below.
            if (previous.RegistryValue is not ("0" or "1"))
            {
                throw new InvalidDataException("Резервная копия Interrupt Moderation содержит недопустимое значение.");
            }

            var result = await context.GetRequiredService<NetworkTuningService>()
                .SetInterruptModerationAsync(previous.AdapterName, previous.RegistryValue, cancellationToken);
            return new ActionRestoreResult(result.Success, result.Message);
        }
        catch (Exception exception)
        {
            context.Log.Error("Не удалось восстановить Interrupt Moderation", exception);
            return new ActionRestoreResult(false, exception.Message);
        }
    }
}
