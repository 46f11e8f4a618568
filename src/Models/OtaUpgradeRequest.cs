/*
 * One upgrade call; FlashDelete carries only the index and the flash path.
 */
using JalraVel.Services;

namespace JalraVel.Models;

public sealed class OtaUpgradeRequest
{
    public OtaProtocol.OtaUpdateIndex UpdateIndex { get; init; }
    public string? FilePath { get; init; }
    public string? FlashPath { get; init; }
    public string? DisplayName { get; init; }
}
