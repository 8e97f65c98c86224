/*
 * Six spike causes. UplinkSaturated is zero, so it is the default.
 */
namespace AlveRex.Models;

public enum NetworkSpikeCause
{
    UplinkSaturated,
    DownlinkSaturated,
    LocalProgram,
    StreamUpload,
    Wireless,
    Path
}
