// Stand-in for a real OTA device: these machines have no HID hardware, so this device plugs into
// HidSharp's device list and answers the OTA protocol from memory.
using HidSharp;
using JalraVel.Models;

namespace JalraVel.SimulatedDevice;

public sealed class SimulatedHidDevice : HidDevice
{
    public const byte OutputReportId = 0x0F;
    public const byte InputReportId = 0x10;

    // Vendor usage page 0xFF00, usage 0x01, with input report 0x10 and output report 0x0F of 63
    // bytes each.
    private static readonly byte[] ReportDescriptor =
    [
        0x06, 0x00, 0xFF, // Usage Page (0xFF00)
        0x09, 0x01,       // Usage (0x01)
        0xA1, 0x01,       // Collection (Application)
        0x15, 0x00,       //   Logical Minimum (0)
        0x26, 0xFF, 0x00, //   Logical Maximum (255)
        0x75, 0x08,       //   Report Size (8)
        0x95, 0x3F,       //   Report Count (63)
        0x85, InputReportId,
        0x09, 0x01,       //   Usage (0x01)
        0x81, 0x02,       //   Input (Data, Variable, Absolute)
        0x85, OutputReportId,
        0x09, 0x01,       //   Usage (0x01)
        0x91, 0x02,       //   Output (Data, Variable, Absolute)
        0xC0              // End Collection
    ];

    private readonly string _devicePath;

    public SimulatedHidDevice(DeviceVersionInfo version701, DeviceVersionInfo uiResourceVersion, string devicePath = "sim://jalravel/0")
    {
        Version701 = version701;
        UiResourceVersion = uiResourceVersion;
        _devicePath = devicePath;
    }

    public DeviceVersionInfo Version701 { get; }
    public DeviceVersionInfo UiResourceVersion { get; }

    public override string DevicePath => _devicePath;
    public override int VendorID => 0x1209;
    public override int ProductID => 0x0001;
    public override int ReleaseNumberBcd => 0x0100;

    public override int GetMaxInputReportLength() => 64;
    public override int GetMaxOutputReportLength() => 64;
    public override int GetMaxFeatureReportLength() => 0;
    public override byte[] GetRawReportDescriptor() => (byte[])ReportDescriptor.Clone();
    public override string GetFileSystemName() => _devicePath;
    public override string GetProductName(GetStringFlags flags) => "Simulated OTA Device";

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new SimulatedHidStream(this);
}
