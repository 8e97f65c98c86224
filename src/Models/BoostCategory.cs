/*
 * Declares five boost enums. Each zero value (Session, None, Advice, None, Unknown) is what an
 * uninitialized field of that type holds.
 */
namespace AlveRex.Models;

public enum BoostCategory
{
    Session,
    Power,
    CpuScheduling,
    Background,
    Memory,
    Storage,
    Gpu,
    Network,
    Stream
}

public enum BoostRisk
{
    None,
    Low,
    Medium
}

public enum BoostScope
{
    Advice,
    Session,
    Persistent
}

public enum BoostVerification
{
    None,
    ReadBack,
    Counter,
    ProofEngine
}

public enum BoostProofStatus
{
    Unknown,
    Testing,
    ProvenGood,
    Neutral,
    ProvenBad
}
