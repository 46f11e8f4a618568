namespace JalraVel.Models;

public sealed class DeviceMetadataQueryResult
{
    public DeviceMetadataQueryStatus Status { get; init; }
    public DeviceVersionInfo? Version701 { get; init; }
    /// <summary>The UI resource version, present only when the device sends it.</summary>
    public DeviceVersionInfo? Metadata { get; init; }
    public string Message { get; init; } = string.Empty;
}
