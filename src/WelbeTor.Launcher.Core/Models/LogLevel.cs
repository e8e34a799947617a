/*
 * Orders log severities from Trace (0) up to Critical (4).
 */
namespace WelbeTor.Launcher.Core.Models;

public enum LogLevel
{
    Trace = 0,
    Information = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,
}
