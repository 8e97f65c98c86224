/*
 * An immutable record of memory speeds and processor power settings, with flags that each test one
 * condition that can leave performance unused. Unknown is the all-zero, all-null instance, for
 * which every flag is false.
 */
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// Memory and processor settings that may leave performance unused.
/// </summary>
public sealed record HeadroomSnapshot(
    int RamRatedMhz,
    int RamConfiguredMhz,
    string MemoryKind,
    int MemoryModuleCount,
    int MemorySlotCount,
    bool? ResizableBarActive,
    bool? ProcessorBoostEnabled,
    int ProcessorMaximumPercent)
{
    /// <summary>
    /// Both speeds must be known. Rated 3600 against configured 3200 differs by 400 and counts,
    /// while a 67 MHz gap does not.
    /// </summary>
    public bool MemoryBelowRatedProfile =>
        RamRatedMhz > 0 && RamConfiguredMhz > 0 && RamRatedMhz - RamConfiguredMhz >= 100;

    /// <summary>
    /// DDR5 at or below 5600 counts, as does DDR4 from 2133 to 3200 in whole hundreds such as 2400.
    /// A value like 3466, or any other memory kind, never counts.
    /// </summary>
    public bool MemoryAtJedecBase =>
        RamConfiguredMhz > 0 && MemoryKind switch
        {
            "DDR5" => RamConfiguredMhz <= 5600,
            "DDR4" => RamConfiguredMhz <= 3200 && RamConfiguredMhz % 100 == 0 && RamConfiguredMhz >= 2133,
            _ => false,
        };

    public bool SingleChannelSuspected => MemoryModuleCount == 1 && MemorySlotCount >= 2;

    /// <summary>
    /// A null reading means unknown and does not count as disabled.
    /// </summary>
    public bool BoostDisabled => ProcessorBoostEnabled == false;

    public bool ProcessorCapped => ProcessorMaximumPercent > 0 && ProcessorMaximumPercent < 100;

    public string MemorySummary
    {
        get
        {
            if (RamConfiguredMhz <= 0)
                return Lang.T("частота памяти не прочиталась", "memory speed unavailable");
            return Lang.T(
                $"{MemoryKind} {RamConfiguredMhz} МГц" + (MemoryBelowRatedProfile ? $" при заявленных {RamRatedMhz} МГц" : ""),
                $"{MemoryKind} {RamConfiguredMhz} MHz" + (MemoryBelowRatedProfile ? $", rated {RamRatedMhz} MHz" : ""));
        }
    }

    public static HeadroomSnapshot Unknown { get; } = new(0, 0, "", 0, 0, null, null, 0);
}
