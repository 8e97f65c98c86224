/*
 * Holds one community news entry with separate Russian and English title and body.
 */
namespace AlveRex.Models;

public sealed class CommunityNewsItem
{
    public string Id { get; set; } = "";
    public string Date { get; set; } = "";
    public string Tag { get; set; } = "UPDATE";
    public string TitleRu { get; set; } = "";
    public string TitleEn { get; set; } = "";
    public string BodyRu { get; set; } = "";
    public string BodyEn { get; set; } = "";
    public string Url { get; set; } = "";

    /// <summary>
    /// Falls back to the other language's text when the requested one is blank or whitespace, so an
    /// entry filled in one language still shows in both.
    /// </summary>
    public string GetTitle(bool english) => english
        ? (string.IsNullOrWhiteSpace(TitleEn) ? TitleRu : TitleEn)
        : (string.IsNullOrWhiteSpace(TitleRu) ? TitleEn : TitleRu);

    public string GetBody(bool english) => english
        ? (string.IsNullOrWhiteSpace(BodyEn) ? BodyRu : BodyEn)
        : (string.IsNullOrWhiteSpace(BodyRu) ? BodyEn : BodyRu);
}
