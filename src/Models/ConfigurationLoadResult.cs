/*
 * Loaded options and any load errors; an error makes Program exit with 1.
 */
namespace JalraVel.Models;

public sealed class ConfigurationLoadResult
{
    public required OtaApplicationOptions Options { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = [];
}
