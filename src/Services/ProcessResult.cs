namespace AlveRex.Services;

/// <summary>
/// Output of one finished command. Success means the program started, ended within its time and
/// returned exit code 0.
/// </summary>
public sealed record ProcessResult(bool Success, string StandardOutput, string StandardError);
