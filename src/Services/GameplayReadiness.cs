/*
 * Carries a readiness verdict, whether the game exited, and a message.
 */
namespace AlveRex.Services;

public sealed record GameplayReadiness(bool Ready, bool GameExited, string Message);
