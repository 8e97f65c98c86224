/*
 * Applies a settings profile to the game's GameUserSettings.ini and can undo it later from a saved
 * snapshot. On apply, the config service first takes a snapshot into the backup folder and then
 * applies the profile. The snapshot is then serialized to JSON so the caller can store it with the
 * result. On restore, that JSON is turned back into a snapshot and its paths are checked, and only
 * then is the service asked to restore.
 */
using AlveRex.Core;
using AlveRex.Services;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveRex.Optimization.Actions
{
    public sealed class FortniteConfigAction : IOptimizationAction
    {
        public string Id => "fortnite-config";
        public string DisplayName => "Профиль GameUserSettings.ini";

        public Task<ActionApplyResult> ApplyAsync(OptimizationContext context, CancellationToken cancellationToken = default)
        {
            var service = context.GetRequiredService<FortniteConfigService>();
            var snapshot = service.CreateSnapshot(context.BackupFolder);
            var result = service.ApplyProfile(context.Profile, snapshot);
            // A null serialization result becomes an empty object, so the apply result always
            // carries a JsonObject.
            var serialized = JsonSerializer.SerializeToNode(snapshot)?.AsObject() ?? new JsonObject();
            return Task.FromResult(new ActionApplyResult(result.Success, result.ChangedSystem, result.Message, serialized));
        }

        public Task<ActionRestoreResult> RestoreAsync(OptimizationContext context, JsonObject snapshot, CancellationToken cancellationToken = default)
        {
            var parsed = JsonSerializer.Deserialize<FortniteConfigSnapshot>(snapshot)
                         ?? throw new InvalidDataException("Не удалось прочитать снимок Fortnite.");
            ValidateSnapshot(context.BackupFolder, parsed);
            var result = context.GetRequiredService<FortniteConfigService>().Restore(parsed);
            return Task.FromResult(new ActionRestoreResult(result.Success, result.Message));
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath and compared case-insensitively, so a
        /// relative or differently cased spelling of the expected path passes. A snapshot that
        /// points at any other config or backup file throws before the service is called.
        /// </summary>
        private static void ValidateSnapshot(string backupFolder, FortniteConfigSnapshot snapshot)
        {
            var expectedConfig = Path.GetFullPath(AppPaths.FortniteConfig);
            if (!Path.GetFullPath(snapshot.ConfigPath).Equals(expectedConfig, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Резервная копия содержит недопустимый путь конфигурации Fortnite.");

            var expectedBackup = Path.GetFullPath(Path.Combine(backupFolder, "files", "GameUserSettings.ini"));
            if (!Path.GetFullPath(snapshot.BackupFile).Equals(expectedBackup, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Резервная копия содержит недопустимый файл восстановления Fortnite.");
        }
    }
}
