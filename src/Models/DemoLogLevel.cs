/*
 * Log severity, matched by name against the developer log filter.
 */
namespace JalraVel.Models;

public enum DemoLogLevel
{
    Debug,
    Info,
    Warn,
    Error
}
