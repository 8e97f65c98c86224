namespace AlveRex.Models;

/// <summary>
/// A destination the internet test measures.
/// </summary>
public sealed record InternetTestTarget(string Id, string Name, string Host, int Port);
