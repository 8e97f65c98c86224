/*
 * Three proof phases. Baseline is zero and the default value.
 */
namespace AlveRex.Models;

public enum ProofPhase
{
    Baseline,
    After,
    NoiseCheck
}
