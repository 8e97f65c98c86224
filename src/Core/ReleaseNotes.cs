using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlveRex.Core;

/// <summary>
/// Release notes per version: a non-technical, human‑language changelog (RU/EN).
/// To export the built-in history as JSON (for editing/bootstrapping new versions),
/// <see cref="ExportAll"/> writes <c>{version}.json</c> for each entry.
/// </summary>
public static partial class ReleaseNotes
{
    public const string CurrentDate = "2026-11-05";

    /// <summary>
    /// AppBrand.Version must match a History key, or the generic fallback summary is returned.
    /// </summary>
    public static string CurrentSummaryRu => Summary(AppBrand.Version).Ru;

    public static string CurrentSummaryEn => Summary(AppBrand.Version).En;

    /// <summary>
    /// Changelog lines for a version.
    /// Empty when this version has no entry.
    /// </summary>
    public static IReadOnlyList<string> For(string version) =>
        History.TryGetValue(Normalize(version), out var e) ? e.Changes : Array.Empty<string>();

    /// <summary>Short RU/EN summary line.</summary>
    public static (string Ru, string En) Summary(string version) =>
        History.TryGetValue(Normalize(version), out var e)
            ? (e.SummaryRu, e.SummaryEn)
            : ("Обновление MelbeVel.", "MelbeVel update.");

    /// <summary>
    /// Only surrounding whitespace is removed, so keys must match case and format exactly; a null
    /// version throws here.
    /// </summary>
    private static string Normalize(string version) => version.Trim();

    /// <summary>Write every built‑in entry to <paramref name="folder"/> as
    /// {version}.json. Used to bootstrap/edit per‑release notes.</summary>
    public static int ExportAll(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var opts = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            foreach (var (version, e) in History)
            {
                // Only the RU summary and changes are written; the EN summary is not exported.
                var file = new { summaryRu = e.SummaryRu, changes = e.Changes };
                // An existing file with the same name is overwritten.
                File.WriteAllText(Path.Combine(folder, version + ".json"), JsonSerializer.Serialize(file, opts));
            }
            Console.WriteLine($"exported {History.Count} release notes to {folder}");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("export failed: " + ex.Message); return 1; }
    }

}
