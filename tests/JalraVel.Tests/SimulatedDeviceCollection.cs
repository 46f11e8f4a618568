namespace JalraVel.Tests;

/// <summary>
/// Tests that install a simulated device list as HidSharp's static DeviceList.Local run one at a
/// time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SimulatedDeviceCollection
{
    public const string Name = "SimulatedDevice";
}
