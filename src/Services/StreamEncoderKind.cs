/*
 * Three encoder kinds. Unknown is zero and the default value.
 */
namespace AlveRex.Services;

public enum StreamEncoderKind
{
    Unknown,
    Software,
    Hardware
}
