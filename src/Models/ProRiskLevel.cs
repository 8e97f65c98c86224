/*
 * Four risk levels, Low through Experimental, with Low as the default.
 */
namespace AlveRex.Models;

public enum ProRiskLevel
{
    Low,
    Medium,
    High,
    Experimental
}
