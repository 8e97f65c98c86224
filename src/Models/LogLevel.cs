/*
 * Four log levels. Info is zero and so the default.
 */
namespace AlveRex.Models;

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}
