// Stand-in start for machines without the real device: plugs a simulated device into HidSharp's
// device list, then runs the program itself.
using JalraVel.Models;

namespace JalraVel.SimulatedDevice;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var devices = SimulatedDeviceList.Install();
        // Plugged in a second after the start, so the program first waits for it.
        _ = Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(
            _ => devices.Plug(new SimulatedHidDevice(new DeviceVersionInfo(1, 2, 3), new DeviceVersionInfo(4, 5, 6))),
            TaskScheduler.Default);
        return await JalraVel.Program.Main(args);
    }
}
