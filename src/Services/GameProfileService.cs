/*
 * Stores per-game settings profiles in a JSON file, caches them in memory after the first read,
 * and layers them over a copy of the global settings. Find, Save and Remove all go through Load
 * under one lock. Save and Remove write the whole list back through a temporary file. If reading
 * the file fails, the cache stays null, so the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed class GameProfileService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly LogService _log;
    private readonly object _sync = new();
    /// <summary>
    /// Null until Load succeeds, and set back to null whenever reading the file fails.
    /// </summary>
    private List<SavedGameProfile>? _profiles;

    public GameProfileService(LogService log)
    {
        _log = log;
    }

    /// <summary>
    /// The game-class profile is applied before the saved one, so saved values override class
    /// values. The saved profile is always looked up, but it is applied and returned only when
    /// allowSavedProfile is true.
    /// </summary>
    public GameProfileResolution Resolve(GameProcessCandidate game, AppSettings globalSettings, bool allowSavedProfile)
    {
        var settings = globalSettings.CopyForSession();
        var gameClass = GameSessionProfile.Resolve(game.OptimizationClass);
        if (globalSettings.ApplyGameClassProfile)
        {
            gameClass.ApplyTo(settings);
        }

        var saved = Find(game);
        if (allowSavedProfile && saved != null)
        {
            saved.ApplyTo(settings);
        }

        return new GameProfileResolution(
            settings,
            gameClass,
            allowSavedProfile ? saved : null);
    }

    public SavedGameProfile? Find(GameProcessCandidate game)
    {
        var key = Key(game);
        lock (_sync)
        {
            return Load().FirstOrDefault(profile => profile.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public SavedGameProfile Save(GameProcessCandidate game, AppSettings settings)
    {
        var key = Key(game);
        var profile = SavedGameProfile.From(game, settings, key);
        lock (_sync)
        {
            var profiles = Load();
            // A profiles file that could not be read is not replaced by this one profile.
            if (_profiles is null)
                throw new IOException(Lang.T("Сохранённые профили не удалось прочитать, файл не перезаписан.", "The saved profiles could not be read; the file was not overwritten."));
            profiles.RemoveAll(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            profiles.Add(profile);
            // Only the addition can push the list to 101. The oldest entries by UpdatedUtc are
            // then dropped, and the trimmed list also replaces the cache.
            if (profiles.Count > 100)
            {
                _profiles = profiles = profiles
                    .OrderByDescending(item => item.UpdatedUtc)
                    .Take(100)
                    .ToList();
            }

            SaveCore(profiles);
        }
        return profile;
    }

    public bool Remove(GameProcessCandidate game)
    {
        var key = Key(game);
        lock (_sync)
        {
            var profiles = Load();
            // After a failed load, this is a throwaway empty list, so nothing is removed and the
            // file is left untouched.
            var removed = profiles.RemoveAll(item => item.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                SaveCore(profiles);
            }

            return removed;
        }
    }

    private List<SavedGameProfile> Load()
    {
        if (_profiles != null)
        {
            return _profiles;
        }

        try
        {
            // A missing file, or JSON that deserializes to null, both give an empty list.
            _profiles = File.Exists(AppPaths.GameProfilesFile)
                ? JsonSerializer.Deserialize<List<SavedGameProfile>>(File.ReadAllText(AppPaths.GameProfilesFile), JsonOptions) ?? new List<SavedGameProfile>()
                : new List<SavedGameProfile>();
            // Entries with blank keys are discarded, and only the 100 newest are kept, the same
            // cap that Save enforces.
            _profiles = _profiles
                .Where(profile => !string.IsNullOrWhiteSpace(profile.Key))
                .OrderByDescending(profile => profile.UpdatedUtc)
                .Take(100)
                .ToList();
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось прочитать игровые PRO-профили", ex.Message);
            _profiles = null;
            // The returned list is not cached, so changes made to it by callers are lost.
            return new List<SavedGameProfile>();
        }

        return _profiles;
    }

    /// <summary>
    /// Writing to a temp file and then moving it over the target leaves the old file intact if
    /// serialization or writing fails. Failures are only logged, so Save still returns the profile
    /// and the cache keeps the change.
    /// </summary>
    private void SaveCore(IReadOnlyList<SavedGameProfile> profiles)
    {
        var temp = AppPaths.GameProfilesFile + ".tmp";
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(temp, JsonSerializer.Serialize(profiles, JsonOptions));
            File.Move(temp, AppPaths.GameProfilesFile, true);
        }
        catch (Exception ex)
        {
            _log.Warning("Не удалось сохранить игровой PRO-профиль", ex.Message);
        }
        finally
        {
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The key is the GameId, a pipe, and the first 20 hex characters of a SHA-256 hash, all
    /// lowercased. The hash is taken over the trimmed, lowercased executable path, or over the
    /// process name when the path is blank.
    /// </summary>
    private static string Key(GameProcessCandidate game)
    {
        var source = string.IsNullOrWhiteSpace(game.ExecutablePath) ? game.ProcessName : game.ExecutablePath;
        var pathHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.Trim().ToLowerInvariant())))[..20]
            .ToLowerInvariant();
        return (game.GameId + "|" + pathHash).ToLowerInvariant();
    }

}
