/*
 * Three clean kinds. File is zero and thus the default value.
 */
namespace AlveRex.Services;

public enum DeepCleanKind
{
    File,
    Leftover,
    Program
}
