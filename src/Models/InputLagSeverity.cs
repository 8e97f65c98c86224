/*
 * Three severities. Costly is zero and thus the default value.
 */
namespace AlveRex.Models;

public enum InputLagSeverity
{
    Costly,
    Worth,
    Fine
}
