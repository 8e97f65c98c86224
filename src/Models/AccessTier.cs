namespace AlveRex.Models;

/// <summary>
/// Les trois paliers commerciaux. L'ordre des valeurs porte le sens :
/// Free &lt; Plus &lt; Premium.
/// </summary>
public enum AccessTier
{
    /// <summary>
    /// Comparisons between tiers rely on this declaration order; inserting or reordering members
    /// changes which tier ranks higher.
    /// </summary>
    Free,
    Plus,
    Premium
}

/// <summary>
/// Résultat de comparaison entre deux runs de mesure.
/// </summary>
public enum ProofChange
{
    /// <summary>
    /// Unknown is listed first, so default(ProofChange) is Unknown.
    /// </summary>
    Unknown,
    Same,
    Better,
    Worse
}
