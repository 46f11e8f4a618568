/*
 * Lists the HID devices in HidSharp's local device list, turns each into a HidDeviceItem,
 * optionally filters them by vendor, product, usage page and usage, and sorts them by path
 * ignoring case. Start subscribes to the list's Changed event and relays it as DevicesChanged, and
 * Dispose unsubscribes. The _started flag makes repeated calls to either do nothing.
 */
using System;
using System.Collections.Generic;
using HidSharp;
using JalraVel.Models;
using System.Linq;

namespace JalraVel.Services;

public sealed class HidDeviceDiscoveryService : IHidDeviceDiscoveryService, IDisposable
{
    /// <summary>
    /// Prevents a second subscription, which would raise DevicesChanged twice for each change.
    /// </summary>
    private bool _started;

    public event EventHandler? DevicesChanged;

    public void Start()
    {
        if (_started)
            return;

        DeviceList.Local.Changed += DeviceList_Changed;
        _started = true;
    }

    public IReadOnlyList<HidDeviceItem> GetDevices(DeviceMatchOptions filter, bool showAll = false)
    {
        // Every device is converted, reading its strings and report lengths, before the filter
        // runs; showAll skips the filter entirely.
        return DeviceList.Local.GetHidDevices()
            .Select(CreateItem)
            .Where(item => showAll || Matches(item, filter))
            .OrderBy(item => item.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool Matches(HidDeviceItem device, DeviceMatchOptions filter)
    {
        // A null criterion accepts any value, so a filter with only VendorId set matches every
        // device from that vendor.
        return (filter.VendorId is null || device.VendorId == filter.VendorId.Value)
            && (filter.ProductId is null || device.ProductId == filter.ProductId.Value)
            && (filter.UsagePage is null || device.UsagePage == filter.UsagePage.Value)
            && (filter.Usage is null || device.Usage == filter.Usage.Value);
    }

    private static HidDeviceItem CreateItem(HidDevice device)
    {
        var (usagePage, usage) = GetUsageParts(device);
        return new HidDeviceItem
        {
            Device = device,
            DevicePath = device.DevicePath ?? string.Empty,
            VendorId = device.VendorID,
            ProductId = device.ProductID,
            UsagePage = usagePage,
            Usage = usage,
            MaxOutputReportLength = SafeGet(() => device.GetMaxOutputReportLength()),
            MaxInputReportLength = SafeGet(() => device.GetMaxInputReportLength()),
            ReleaseNumberBcd = SafeGet(() => device.ReleaseNumberBcd),
            ProductName = SafeGet(() => device.GetProductName()),
            Manufacturer = SafeGet(() => device.GetManufacturer()),
            SerialNumber = SafeGet(() => device.GetSerialNumber())
        };
    }

    private static (int UsagePage, int Usage) GetUsageParts(HidDevice device)
    {
        try
        {
            var descriptor = device.GetReportDescriptor();
            // Devices with no readable descriptor get page 0 and usage 0, so a UsagePage filter
            // excludes them unless it asks for 0.
            if (descriptor?.DeviceItems is null)
                return (0, 0);

            foreach (var item in descriptor.DeviceItems)
            {
                foreach (var usage in item.Usages.GetAllValues())
                {
                    // Only the first usage of the first item counts; the upper 16 bits are the
                    // page and the lower 16 the usage, so 0x000C0001 gives page 0x0C and usage
                    // 0x01.
                    return ((int)(usage >> 16) & 0xFFFF, (int)(usage & 0xFFFF));
                }
            }
        }
        catch
        {
        }

        return (0, 0);
    }

    private static string SafeGet(Func<string> getter)
    {
        try
        {
            return getter() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int SafeGet(Func<int> getter)
    {
        try
        {
            return getter();
        }
        catch
        {
            return 0;
        }
    }

    private void DeviceList_Changed(object? sender, DeviceListChangedEventArgs e)
    {
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (!_started)
            return;

        DeviceList.Local.Changed -= DeviceList_Changed;
        _started = false;
    }
}
