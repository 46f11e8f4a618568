/*
 * Snapshot of one discovered HID device. Device is what the session connects to; the ids and usage
 * are checked against the filter, and the path and product name appear in developer listings.
 */
using HidSharp;

namespace JalraVel.Models;

public sealed class HidDeviceItem
{
    public required HidDevice Device { get; init; }
    public string DevicePath { get; init; } = string.Empty;
    public int VendorId { get; init; }
    public int ProductId { get; init; }
    public int UsagePage { get; init; }
    public int Usage { get; init; }
    public int MaxOutputReportLength { get; init; }
    public int MaxInputReportLength { get; init; }
    public int ReleaseNumberBcd { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string Manufacturer { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
}
