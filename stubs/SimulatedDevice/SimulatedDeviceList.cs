// Stand-in for the operating system's HID device list: holds the simulated devices that are
// plugged into it.
using System.Reflection;
using HidSharp;

namespace JalraVel.SimulatedDevice;

public sealed class SimulatedDeviceList : DeviceList
{
    private readonly object _gate = new();
    private readonly List<Device> _devices = [];

    public override bool AreDriversBeingInstalled => false;

    /// <summary>
    /// Makes a new list HidSharp's DeviceList.Local, whose setter is private.
    /// </summary>
    public static SimulatedDeviceList Install()
    {
        var list = new SimulatedDeviceList();
        typeof(DeviceList).GetProperty(nameof(Local))!.SetValue(null, list);
        return list;
    }

    public override IEnumerable<Device> GetAllDevices()
    {
        lock (_gate)
            return _devices.ToArray();
    }

    public void Plug(Device device)
    {
        lock (_gate)
            _devices.Add(device);
        RaiseChanged();
    }
}
