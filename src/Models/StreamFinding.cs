namespace AlveRex.Models;

/// <summary>One stream setting that costs the game frames, with where to change it.</summary>
public sealed record StreamFinding(string Id, string Title, string Detail, string Fix, StreamCost Cost);
