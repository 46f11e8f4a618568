namespace JalraVel.Models;

/// <summary>
/// Serves both as the discovery filter, where a null field matches any value, and as the report
/// ids used by the OTA session.
/// </summary>
public sealed class DeviceMatchOptions
{
    public int? VendorId { get; set; }
    public int? ProductId { get; set; }
    public int? UsagePage { get; set; }
    public int? Usage { get; set; }
    public byte OutputReportId { get; set; } = 0x0F;
    public byte InputReportId { get; set; } = 0x10;
}
