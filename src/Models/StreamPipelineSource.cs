/*
 * Three pipeline sources. None is zero and the default value.
 */
namespace AlveRex.Models;

public enum StreamPipelineSource
{
    None,
    Live,
    Log
}
