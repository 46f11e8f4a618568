/*
 * Runs the program's entry points end to end against a temporary folder that holds the INI file,
 * the upgrade images and the day log. One test uses the simulated start with a two-image 701
 * upgrade and captures console output. The other checks that the regular start exits with code 1
 * when the configuration has errors.
 */
using JalraVel.Services;

namespace JalraVel.Tests;

[Collection(SimulatedDeviceCollection.Name)]
public sealed class ProgramTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalravel-start-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Main_GoesOnAfterAKeyMismatchAndUpgradesTheSecondImage()
    {
        // Only the second image carries the key the simulated device accepts, so the first upgrade
        // ends in a key mismatch and the second succeeds.
        File.WriteAllText(Path.Combine(_folder, "a.bin"), "XX01 image without the key");
        File.WriteAllText(Path.Combine(_folder, "b.bin"), "JV01 image with the key");
        WriteConfig("""
            [Application]
            UiMode=Developer
            [Device]
            VendorId=0x1209
            ProductId=0x0001
            UsagePage=0xFF00
            Usage=0x0001
            [Upgrade]
            Type=701
            FilePaths=a.bin|b.bin
            [DeveloperUI]
            LogLevel=Warn
            """);
        var console = Console.Out;
        var output = new StringWriter();
        // Console output is captured to check that the Warn log level filters what reaches the
        // console; the original writer is restored in finally so later tests keep their output.
        Console.SetOut(output);

        try
        {
            // The simulated start plugs the device in a second after it starts.
            Assert.Equal(0, await SimulatedDevice.Program.Main([_folder]));
        }
        finally
        {
            Console.SetOut(console);
        }

        Assert.Contains("[Warn] [SYSTEM] 设备返回 Key 不匹配", output.ToString());
        Assert.DoesNotContain("[Info]", output.ToString());

        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(_folder, "*.log")));
        // Each step must be present in the log file and appear in this order.
        var steps = new[] { "开始升级: a.bin", "设备返回 Key 不匹配", "开始升级: b.bin", "升级成功" }.Select(step => log.IndexOf(step)).ToArray();
        Assert.DoesNotContain(-1, steps);
        Assert.Equal(steps.Order(), steps);
        Assert.DoesNotContain("重试前恢复设备升级状态", log);
    }

    [Fact]
    public async Task Main_ReturnsOneWhenTheConfigHasErrors()
    {
        // ProductId is missing, so loading reports errors.
        WriteConfig("[Device]\nVendorId=0x1209\n");

        Assert.Equal(1, await Program.Main([_folder]));
        // No log file is created when the configuration fails to load.
        Assert.Empty(Directory.GetFiles(_folder, "*.log"));
    }

    private void WriteConfig(string text) => File.WriteAllText(Path.Combine(_folder, IniConfigurationService.FileName), text);
}
