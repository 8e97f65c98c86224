/*
 * Turns off the decorative Windows animations and can put them back from a snapshot. ApplyAsync
 * captures the current animation state through WindowsPerformanceService, disables the animations,
 * and captures the state again to confirm that none is still on. If that check or the change
 * fails, the first capture is restored and the action reports failure. RestoreAsync deserializes
 * the stored capture and hands it to the same service to reapply.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Models;
using AlveRex.Services;

namespace AlveRex.Optimization.Actions;

public sealed class WindowsAnimationsAction : IOptimizationAction
{
    public string Id => "windows-animations";

    public string DisplayName => "Декоративные анимации Windows";

    public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var windowsPerformance = context.GetRequiredService<WindowsPerformanceService>();
        // This capture, taken before anything changes, is both the returned snapshot and the
        // rollback source if the change fails.
        var snapshot = windowsPerformance.CaptureAnimations();
        var snapshotNode = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
        // If nothing is enabled, there is nothing to do: the result is success, unchanged, still
        // carrying the snapshot.
        if (!snapshot.AnyEnabled)
        {
            return Task.FromResult(new ActionApplyResult(true, false, "Декоративные анимации уже отключены.", snapshotNode));
        }

        try
        {
            windowsPerformance.DisableAnimations();
            // A second capture verifies the change. Any animation still on is treated like an
            // exception, which sends it through the rollback below.
            var current = windowsPerformance.CaptureAnimations();
            if (current.AnyEnabled)
            {
                throw new InvalidOperationException("Windows не подтвердила отключение всех выбранных анимаций.");
            }

            return Task.FromResult(new ActionApplyResult(true, true, "Декоративные анимации Windows отключены.", snapshotNode));
        }
        catch (Exception exception)
        {
            try
            {
                // The original state is reapplied. A rollback error is only logged, so the
                // reported message stays the first failure.
                windowsPerformance.RestoreAnimations(snapshot);
            }
            catch (Exception rollbackException)
            {
                context.Log.Warning("Не удалось откатить анимации после ошибки", rollbackException.Message);
            }

            return Task.FromResult(new ActionApplyResult(false, false, exception.Message, snapshotNode));
        }
    }

    public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Unlike ApplyAsync, this path catches nothing: an unreadable snapshot or a failing
        // restore reaches the caller as an exception.
        var parsedSnapshot = JsonSerializer.Deserialize<WindowsAnimationSnapshot>(snapshot)
            ?? throw new InvalidDataException("Не удалось прочитать снимок анимаций Windows.");
        context.GetRequiredService<WindowsPerformanceService>().RestoreAnimations(parsedSnapshot);
        return Task.FromResult(new ActionRestoreResult(true, "Исходные анимации Windows восстановлены."));
    }
}
