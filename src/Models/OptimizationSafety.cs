/*
 * Three safety levels. Safe is zero and so the default value.
 */
namespace AlveRex.Models;

public enum OptimizationSafety
{
    Safe,
    Optional,
    Experimental
}
