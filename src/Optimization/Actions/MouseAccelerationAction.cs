/*
 * Turns off pointer acceleration through InputLatencyService. ApplyAsync captures the current
 * settings as a typed snapshot and keeps its JSON form for the result. It calls
 * DisableMouseAcceleration only when the snapshot shows acceleration is on, and restores the typed
 * capture if that call fails. RestoreAsync deserializes the stored JSON back into a
 * MouseAccelerationSnapshot and passes it to the service.
 */
using AlveRex.Optimization;
using AlveRex.Models;
using AlveRex.Services;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class MouseAccelerationAction : IOptimizationAction
{
    public string Id => "disable-mouse-acceleration";
    public string DisplayName => "Ускорение указателя";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var input = context.GetRequiredService<InputLatencyService>();
        var snapshot = input.CaptureMouseAcceleration();
        var node = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
        // When acceleration is already off, the action reports success with no change but still
        // returns the snapshot.
        if (!snapshot.Enabled) return Task.FromResult(new ActionApplyResult(true, false, "Ускорение указателя уже отключено.", node));

        try
        {
            input.DisableMouseAcceleration();
            return Task.FromResult(new ActionApplyResult(true, true, "Ускорение указателя отключено для предсказуемого ввода.", node));
        }
        catch (Exception ex)
        {
            // Rollback uses the in-memory typed snapshot rather than the JSON copy. A rollback
            // failure is only logged, so ex.Message stays the reported error.
            try { input.RestoreMouseAcceleration(snapshot); }
            catch (Exception rollbackError) { context.Log.Warning("Не удалось откатить параметры мыши после ошибки", rollbackError.Message); }
            return Task.FromResult(new ActionApplyResult(false, false, ex.Message, node));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unreadable JSON, or an exception from the service's restore, propagates out of
        // RestoreAsync instead of producing a failed ActionRestoreResult.
        var corrected = JsonSerializer.Deserialize<MouseAccelerationSnapshot>(snapshot)
                        ?? throw new InvalidDataException("Не удалось прочитать снимок параметров мыши.");
        context.GetRequiredService<InputLatencyService>().RestoreMouseAcceleration(corrected);
        return Task.FromResult(new ActionRestoreResult(true, "Исходные параметры мыши восстановлены."));
    }
}
