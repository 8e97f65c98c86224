namespace AlveRex.Models;

/// <summary>
/// The session settings for one game: the global settings with the game-class defaults and, where
/// allowed, the game's saved profile applied on top.
/// </summary>
public sealed record GameProfileResolution(AppSettings Settings, GameSessionProfile RecommendedProfile, SavedGameProfile? SavedProfile);
