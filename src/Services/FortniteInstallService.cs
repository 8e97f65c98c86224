/*
 * Finds the Fortnite client executable by building an ordered list of candidate paths and
 * returning the first one that exists on disk. Candidates come first from Epic Games Launcher
 * manifest files that mention Fortnite, then from both Program Files folders, then from the roots
 * of fixed drives. Errors while reading manifests are logged as warnings. Bad paths and unreadable
 * drives are skipped silently. The result is null when no candidate matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlveRex.Services
{
    // Ищет исполняемый файл Fortnite без обращения к реестру: только манифесты
    // Epic Games Launcher и типичные локальные папки.
    public sealed class FortniteInstallService
    {
        /// <summary>
        /// This initializer can use the constant declared below it, because constants are resolved
        /// at compile time rather than in field order.
        /// </summary>
        private static readonly string RelativeExecutablePath =
            Path.Combine("FortniteGame", "Binaries", "Win64", ExpectedExecutableName);

        private const string ExpectedExecutableName = "FortniteClient-Win64-Shipping.exe";
        private readonly LogService _log;

        public FortniteInstallService(LogService log) => _log = log;

        public string? FindExecutable()
        {
            // Candidates are checked in the order they were collected, so a manifest install
            // location wins over guessed folders. Distinct keeps the first of any paths that
            // differ only by case.
            foreach (string candidate in EnumerateCandidates().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // GetFullPath throws on malformed input, such as invalid characters in a
                    // manifest value. The catch below swallows that, so one bad candidate does not
                    // end the search.
                    string full = Path.GetFullPath(candidate);
                    if (File.Exists(full) &&
                        string.Equals(Path.GetFileName(full), ExpectedExecutableName, StringComparison.OrdinalIgnoreCase))
                        return full;
                }
                catch
                {
                    // Игнорируем некорректные пути.
                }
            }

            return null;
        }

        private IEnumerable<string> EnumerateCandidates()
        {
            var candidates = new List<string>();

            // Эти кандидаты не вводятся пользователем: они указывают на служебные файлы
            // Epic Games Launcher и только затем превращаются в путь к игре.
            foreach (string launcherRoot in ReadEpicLauncherInstallRoots())
                candidates.Add(Path.Combine(launcherRoot, RelativeExecutablePath));

            // GetFolderPath returns an empty string when the folder is unavailable, which is why
            // both results are checked before use.
            string? programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string? programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            if (!string.IsNullOrWhiteSpace(programFiles))
                candidates.Add(Path.Combine(programFiles, "Epic Games", "Fortnite", RelativeExecutablePath));

            if (!string.IsNullOrWhiteSpace(programFilesX86))
                candidates.Add(Path.Combine(programFilesX86, "Epic Games", "Fortnite", RelativeExecutablePath));

            try
            {
                // Короткая проверка только готовых локальных дисков.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Removable, network and optical drives, and any drive that is not ready,
                        // are skipped to keep the scan short.
                        if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;

                        string root = drive.RootDirectory.FullName;
                        candidates.Add(Path.Combine(root, "Epic Games", "Fortnite", RelativeExecutablePath));
                        candidates.Add(Path.Combine(root, "Games", "Fortnite", RelativeExecutablePath));
                    }
                    catch
                    {
                        // Один недоступный диск не должен отменять поиск на остальных.
                    }
                }
            }
            catch
            {
                // Возвращаем то, что удалось собрать из системных и Epic папок.
            }

            return candidates;
        }

        private IEnumerable<string> ReadEpicLauncherInstallRoots()
        {
            var roots = new List<string>();
            string? common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // An empty list is returned rather than null, so the caller still goes on to the
            // folder guesses.
            if (string.IsNullOrWhiteSpace(common)) return roots;

            string manifestsFolder = Path.Combine(common, "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(manifestsFolder)) return roots;

            string[] manifests;
            try
            {
                manifests = Directory.GetFiles(manifestsFolder, "*.item", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                _log.Warning("Не удалось прочитать манифесты Epic Games Launcher", ex.Message);
                return roots;
            }

            foreach (string manifestPath in manifests)
            {
                // This is reset for each manifest, so a file that fails to parse or is not for
                // Fortnite adds nothing to the list.
                string? installLocation = null;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifestPath));
                    JsonElement root = document.RootElement;

                    string appName = ReadString(root, "AppName");
                    string displayName = ReadString(root, "DisplayName");
                    // A match in either name is enough. The continue skips the add below.
                    if (!ContainsFortnite(appName) && !ContainsFortnite(displayName)) continue;

                    installLocation = ReadString(root, "InstallLocation");
                }
                catch (Exception ex)
                {
                    _log.Warning("Не удалось прочитать манифест Epic: " + Path.GetFileName(manifestPath), ex.Message);
                }

                if (!string.IsNullOrWhiteSpace(installLocation)) roots.Add(installLocation);
            }

            return roots;
        }

        private static bool ContainsFortnite(string value) =>
            value.Contains("Fortnite", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing or non-string property yields an empty string, so callers never get null and
        /// ContainsFortnite can call Contains directly. Surrounding whitespace is trimmed.
        /// </summary>
        private static string ReadString(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out JsonElement value) ||
                value.ValueKind != JsonValueKind.String)
                return "";

            return value.GetString()?.Trim() ?? "";
        }
    }
}
