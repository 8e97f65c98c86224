namespace AlveRex.Services;

/// <summary>
/// The micro-macro tool's service. AppServices creates it and holds it in MicroMacro, but no
/// screen or service in src/ calls a member of it yet, so it has none (see Models/MicroMacroInput).
/// </summary>
public sealed class MicroMacroService;
