/*
 * Three severities, Good through Problem, with Good as the default value.
 */
namespace AlveRex.Models;

public enum ScoreSeverity
{
    Good,

    Notice,

    Problem
}
