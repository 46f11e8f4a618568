/*
 * Drives a HidOtaSession against a simulated HID device that is installed as the process-wide
 * device list, covering discovery, version queries, upgrades and the ways an upgrade can stop. The
 * constructor gives each test a fresh temp folder, device list, device, log and session, and
 * Dispose tears them down in reverse order. Session tests call Connect first. It attaches the
 * session to the device, subscribes queues that record every progress percent and status code, and
 * completes _finished on a terminal status, so a test can wait for an upgrade that ends on another
 * thread.
 */
using System.Collections.Concurrent;
using JalraVel.Models;
using JalraVel.Services;
using JalraVel.SimulatedDevice;
using static JalraVel.Services.OtaProtocol;

namespace JalraVel.Tests;

[Collection(SimulatedDeviceCollection.Name)]
public sealed class HidDeviceTests : IDisposable
{
    /// <summary>
    /// Matches the simulated device on all four fields; the discovery test also uses it to count a
    /// second device once it is plugged in.
    /// </summary>
    private static readonly DeviceMatchOptions Filter = new() { VendorId = 0x1209, ProductId = 0x0001, UsagePage = 0xFF00, Usage = 0x0001 };

    private readonly string _folder = Directory.CreateTempSubdirectory("jalravel-hid-").FullName;
    /// <summary>
    /// Installed per test instance; the collection attribute stops tests that replace the static
    /// device list from running at the same time.
    /// </summary>
    private readonly SimulatedDeviceList _devices = SimulatedDeviceList.Install();
    /// <summary>
    /// The two versions are the 701 version and the UI resource version, which
    /// Connect_ReadsBothVersions expects back as 1.2.3 and 4.5.6.
    /// </summary>
    private readonly SimulatedHidDevice _device = new(new DeviceVersionInfo(1, 2, 3), new DeviceVersionInfo(4, 5, 6));
    private readonly LogService _log;
    private readonly HidOtaSession _session;
    private readonly ConcurrentQueue<OtaStatusCode> _statuses = new();
    private readonly ConcurrentQueue<int> _progress = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the thread
    /// that raised the terminal status.
    /// </summary>
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public HidDeviceTests()
    {
        // The device is plugged in before the session or any discovery exists, so it is visible
        // from the first GetDevices call.
        _devices.Plug(_device);
        _log = new LogService(_folder);
        _session = new HidOtaSession(_log);
    }

    public void Dispose()
    {
        _session.Dispose();
        _log.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Discovery_FindsTheDeviceThroughItsFilter_AndReportsPluggedDevices()
    {
        using var discovery = new HidDeviceDiscoveryService();

        var item = Assert.Single(discovery.GetDevices(Filter));
        Assert.Same(_device, item.Device);
        Assert.Equal((0x1209, 0x0001, 0xFF00, 0x0001, 64), (item.VendorId, item.ProductId, item.UsagePage, item.Usage, item.MaxOutputReportLength));
        Assert.Empty(discovery.GetDevices(new DeviceMatchOptions { VendorId = 0x1234 }));
        // A non-matching usage page hides the device unless showAll is passed, in which case it is
        // listed anyway.
        Assert.Empty(discovery.GetDevices(new DeviceMatchOptions { UsagePage = 0x0001 }));
        Assert.Single(discovery.GetDevices(new DeviceMatchOptions { UsagePage = 0x0001 }, showAll: true));

        var changed = new TaskCompletionSource();
        discovery.DevicesChanged += (_, _) => changed.TrySetResult();
        discovery.Start();
        // A second device with the same versions but its own path; DevicesChanged must fire within
        // five seconds of Start.
        _devices.Plug(new SimulatedHidDevice(_device.Version701, _device.UiResourceVersion, "sim://jalravel/1"));

        await changed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, discovery.GetDevices(Filter).Count);
    }

    [Fact]
    public async Task Connect_ReadsBothVersions()
    {
        Connect();

        var result = await _session.Query701MetadataAsync(CancellationToken.None);

        Assert.Equal(_device.DevicePath, _session.ConnectedDevicePath);
        Assert.Equal(DeviceMetadataQueryStatus.Success, result.Status);
        Assert.Equal("1.2.3", result.Version701!.VersionText);
        Assert.Equal("4.5.6", result.Metadata!.VersionText);
    }

    [Fact]
    public async Task Upgrade_SendsEveryPageAndSucceeds()
    {
        Connect();
        Task<bool>? second = null;
        // A second upgrade is tried while the first one is between its two data pages.
        _session.ProgressChanged += (_, percent) => { if (percent == 50) second = _session.StartUpgradeAsync(Request(OtaUpdateIndex.Hjcpkg, 10), default); };

        Assert.True(await _session.StartUpgradeAsync(Request(OtaUpdateIndex.Hjcpkg, 104), CancellationToken.None));

        await _finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // A 104-byte file is two 52-byte pages, which give the 50 and 95 steps between the opening
        // steps 0, 1, 3 and the final 100.
        Assert.Equal([0, 1, 3, 50, 95, 100], _progress);
        Assert.Equal([OtaStatusCode.Upgrading, OtaStatusCode.UpgradeSuccess], _statuses);
        Assert.Null(_session.LastUpgradeFailureReason);
        await Assert.ThrowsAsync<InvalidOperationException>(() => second!);
    }

    [Fact]
    public async Task FlashDelete_SucceedsWithoutDataPages()
    {
        Connect();

        var request = new OtaUpgradeRequest { UpdateIndex = OtaUpdateIndex.FlashDelete, FlashPath = "res" };
        Assert.True(await _session.StartUpgradeAsync(request, CancellationToken.None));

        // With no data pages, progress goes from the file-info step 3 straight to 100.
        Assert.Equal([0, 1, 3, 100], _progress);
    }

    /// <summary>
    /// Each case pairs an upgrade the simulated device rejects with the reason text the session
    /// must record: a 701 image refused for its key, and an Hjcpkg file one byte over 32 KiB.
    /// </summary>
    [Theory]
    [InlineData(OtaUpdateIndex.Type701, 100, "设备返回 Key 不匹配")]
    [InlineData(OtaUpdateIndex.Hjcpkg, 32 * 1024 + 1, "设备返回升级失败")]
    public async Task Upgrade_ReturnsFalseWithTheDevicesReason(OtaUpdateIndex index, int size, string reason)
    {
        Connect();

        Assert.False(await _session.StartUpgradeAsync(Request(index, size), CancellationToken.None));

        await _finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(reason, _session.LastUpgradeFailureReason);
        Assert.Equal(OtaStatusCode.UpgradeFailed, _statuses.Last());
    }

    [Theory]
    [InlineData("token", 50, "升级已取消")]
    [InlineData("cancel", 50, "收到取消请求")]
    [InlineData("disconnect", 50, "设备已断开连接")]
    [InlineData("token", 3, "升级已取消")]
    public async Task Stopping_ARunningUpgrade_CompletesItAsFailed(string how, int stopAt, string reason)
    {
        Connect();
        using var cancellation = new CancellationTokenSource();
        // Stops the upgrade after the file info (3) or between its two data pages (50), holding
        // the read thread until it is done.
        _session.ProgressChanged += (_, percent) =>
        {
            if (percent != stopAt)
                return;
            // "token" cancels the caller's token, "cancel" asks the session to cancel and blocks
            // until that call finishes, and any other value disconnects.
            if (how == "token")
                cancellation.Cancel();
            else if (how == "cancel")
                _session.CancelUpgradeAsync().GetAwaiter().GetResult();
            else
                _session.Disconnect();
        };

        Assert.False(await _session.StartUpgradeAsync(Request(OtaUpdateIndex.Hjcpkg, 104), cancellation.Token));

        await _finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(reason, _session.LastUpgradeFailureReason);
        // A 95 here would mean the second data page was still sent after the stop.
        Assert.DoesNotContain(95, _progress);
        // The device's exit acknowledgement is handled only after the report that was stopped.
        if (how != "disconnect")
            Assert.True(SpinWait.SpinUntil(() => _log.GetEntries().Any(entry => entry.Message == "设备已退出升级模式。"), 5000));
        // Stopping is an expected outcome, so it must not log anything at Error level.
        Assert.DoesNotContain(_log.GetEntries(), entry => entry.Level == DemoLogLevel.Error);
    }

    private void Connect()
    {
        _session.Connect(_device);
        // Handlers are added after Connect, so events raised while connecting are not recorded;
        // nothing removes them, so they accumulate for the whole test.
        _session.ProgressChanged += (_, percent) => _progress.Enqueue(percent);
        _session.StatusChanged += (_, update) =>
        {
            _statuses.Enqueue(update.Code);
            // Either terminal status ends the wait used by the tests.
            if (update.Code is OtaStatusCode.UpgradeSuccess or OtaStatusCode.UpgradeFailed)
                _finished.TrySetResult();
        };
    }

    private OtaUpgradeRequest Request(OtaUpdateIndex index, int size)
    {
        var path = Path.Combine(_folder, $"{index}-{size}.bin");
        // The file holds bytes that count up and wrap at 256; the name gives each index and size
        // its own file inside the test folder.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(value => (byte)value).ToArray());
        return new OtaUpgradeRequest { UpdateIndex = index, FilePath = path };
    }
}
