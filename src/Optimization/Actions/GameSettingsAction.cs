/*
 * Adapts GameOptimizationService to the action interface. ApplyAsync applies the context's
 * selected profile using the context's backup folder and stores the service's snapshot as JSON.
 * RestoreAsync turns that JSON back into a GameOptimizationSnapshot and hands it to the service's
 * Restore. Both directions use JsonSerializer defaults, so the snapshot type must round-trip
 * through them.
 */
using AlveRex.Optimization;
using AlveRex.Services;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace AlveRex.Optimization.Actions;

public sealed class GameSettingsAction : IOptimizationAction
{
    public string Id => "game-settings";
    public string DisplayName => "Настройки выбранной игры";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var service = context.GetRequiredService<GameOptimizationService>();
        var result = service.ApplySelectedProfile(context.Profile, context.BackupFolder);
        // A null serialization result falls back to an empty object, so the result always carries
        // a snapshot node.
        var snapshot = JsonSerializer.SerializeToNode(result.Snapshot)?.AsObject() ?? new JsonObject();
        return Task.FromResult(new ActionApplyResult(result.Success, result.ChangedSystem, result.Message, snapshot));
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // JSON that cannot be read throws out of RestoreAsync here rather than becoming a failed
        // ActionRestoreResult.
        var corrected = JsonSerializer.Deserialize<GameOptimizationSnapshot>(snapshot)
                        ?? throw new InvalidDataException("Не удалось прочитать резервную копию игровых настроек.");
        var (success, message) = context.GetRequiredService<GameOptimizationService>().Restore(corrected);
        return Task.FromResult(new ActionRestoreResult(success, message));
    }
}
