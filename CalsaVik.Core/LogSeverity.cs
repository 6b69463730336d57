/*
 * Defines two log severities, Info at 0 and Warning at 1.
 */
namespace CalsaVik.Core;

public enum LogSeverity
{
    Info = 0,
    Warning = 1,
}
