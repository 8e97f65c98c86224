using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// The community counters and news shown on the dashboard and plans page. Fallback is what the
/// program shows on its own: no counters and the built-in news of this version.
/// </summary>
public sealed class CommunityOverview
{
    public int ActivatedUsers { get; init; }
    public int ProUsers { get; init; }
    public string DiscordUrl { get; init; } = "";
    public DateTimeOffset? UpdatedAt { get; init; }
    public IReadOnlyList<CommunityNewsItem> News { get; init; } = [];

    public static CommunityOverview Fallback { get; } = new()
    {
        News =
        [
            new CommunityNewsItem
            {
                Id = AppBrand.Version,
                Date = ReleaseNotes.CurrentDate,
                TitleRu = $"Версия {AppBrand.Version}",
                TitleEn = $"Version {AppBrand.Version}",
                BodyRu = "Список изменений этой версии — в окне обновления и в Хронике.",
                BodyEn = "This version's changes are listed in the update window and in the Chronicle.",
            },
        ],
    };
}
