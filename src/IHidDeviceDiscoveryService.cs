/*
 * Device discovery: started once, it signals changes and lists the devices that pass a filter.
 */
using JalraVel.Models;

namespace JalraVel.Services;

public interface IHidDeviceDiscoveryService
{
    event EventHandler? DevicesChanged;

    void Start();

    IReadOnlyList<HidDeviceItem> GetDevices(DeviceMatchOptions filter, bool showAll = false);
}
