/*
 * Runs one console OTA upgrade. Options come from the folder in the first argument, or else the
 * application folder. A matching HID device is then awaited, connected with the configured report
 * ids, queried for its versions and upgraded. Ctrl+C cancels the shared token and gives exit code
 * 1, as do configuration errors and a failed upgrade. Developer mode also echoes filtered log
 * entries, the branding profiles and each device listing.
 */
using System.IO;
using JalraVel.Models;
using JalraVel.Services;

namespace JalraVel;

public static class Program
{
    // The reason HidOtaSession gives for a key mismatch; the next file follows without a recovery.
    private const string KeyMismatchReason = "设备返回 Key 不匹配";

    public static async Task<int> Main(string[] args)
    {
        Localization.Initialize();
        // The same folder is passed to the log service and the branding catalog.
        var folder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
        var loadResult = new IniConfigurationService(folder).Load();
        var options = loadResult.Options;
        Console.WriteLine(options.Title);
        if (loadResult.Errors.Count > 0)
        {
            foreach (var error in loadResult.Errors)
                Console.WriteLine(error);
            return 1;
        }

        using var cancellation = new CancellationTokenSource();
        ConsoleCancelEventHandler cancelKeyPress = (_, e) =>
        {
            // Handling the event keeps the process alive, so cancellation can unwind through the
            // awaits and the using disposals.
            e.Cancel = true;
            cancellation.Cancel();
        };
        Console.CancelKeyPress += cancelKeyPress;
        using var logService = new LogService(folder);
        using var discovery = new HidDeviceDiscoveryService();
        // Disposed in reverse order: the session first, then discovery, then the log service the
        // session was given.
        using var session = new HidOtaSession(logService);
        try
        {
            var developer = options.UiMode == ApplicationUiMode.Developer;
            if (developer)
            {
                logService.EntriesChanged += (_, e) =>
                {
                    if (e.Entry is not null && PassesLogFilter(e.Entry, options.DeveloperUi))
                        Console.WriteLine(e.Entry.DisplayText);
                };
                PrintBrandingProfiles(folder, options.BrandId);
            }

            var device = await WaitForDeviceAsync(discovery, options, developer, cancellation.Token);
            // Report ids and handlers are set up before Connect, so any status or progress raised
            // from then on is printed.
            session.SetReportIds(options.Device.OutputReportId, options.Device.InputReportId);
            session.StatusChanged += (_, update) => Console.WriteLine(
                Localization.Get("Status_" + update.Code) + (update.Detail is null ? string.Empty : ": " + update.Detail));
            session.ProgressChanged += (_, percent) => Console.WriteLine(Localization.Get("Progress", percent));
            session.Connect(device.Device);
            await PrintDeviceVersionAsync(session, cancellation.Token);
            return await UpgradeAsync(session, options.Upgrade, cancellation.Token) ? 0 : 1;
        }
        catch (OperationCanceledException)
        {
            return 1;
        }
        finally
        {
            // Runs before the token source is disposed, so a late Ctrl+C cannot cancel a disposed
            // source.
            Console.CancelKeyPress -= cancelKeyPress;
        }
    }

    /// <summary>
    /// Level and category each match by name, ignoring case, unless set to All. A non-empty search
    /// must appear somewhere in the display text, timestamp and hex included. All three conditions
    /// must hold.
    /// </summary>
    private static bool PassesLogFilter(LogEntry entry, DeveloperUiOptions filter)
    {
        return (IsAll(filter.LogLevel) || string.Equals(filter.LogLevel, entry.Level.ToString(), StringComparison.OrdinalIgnoreCase))
            && (IsAll(filter.LogCategory) || string.Equals(filter.LogCategory, entry.Category, StringComparison.OrdinalIgnoreCase))
            && (filter.LogSearch.Length == 0 || entry.DisplayText.Contains(filter.LogSearch, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAll(string value) => string.Equals(value, "All", StringComparison.OrdinalIgnoreCase);

    private static void PrintBrandingProfiles(string folder, string brandId)
    {
        try
        {
            foreach (var profile in new BrandingCatalogService(folder).Load())
            {
                // The configured id is trimmed and compared ignoring case; the matching profile is
                // marked with "*".
                var marker = string.Equals(profile.CustomerId, brandId.Trim(), StringComparison.OrdinalIgnoreCase) ? "*" : " ";
                Console.WriteLine(Localization.Get("BrandProfile", marker, profile.CustomerId, profile.DisplayName, profile.DefaultTitle));
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Console.WriteLine(Localization.Get("BrandCatalogError", exception.Message));
        }
    }

    private static async Task<HidDeviceItem> WaitForDeviceAsync(
        HidDeviceDiscoveryService discovery, OtaApplicationOptions options, bool developer, CancellationToken cancellationToken)
    {
        // Not disposed: a late DevicesChanged may still release it after the wait is over.
        var devicesChanged = new SemaphoreSlim(0);
        // Subscribed before Start so an early change is not missed. Each change adds one count, so
        // a burst of changes only causes extra passes.
        discovery.DevicesChanged += (_, _) => devicesChanged.Release();
        discovery.Start();
        var waiting = false;
        while (true)
        {
            var devices = discovery.GetDevices(options.Device, options.DeveloperUi.ShowAllDevices);
            if (developer)
            {
                foreach (var item in devices)
                {
                    Console.WriteLine(Localization.Get(
                        "DeviceItem", item.DevicePath, item.VendorId, item.ProductId, item.UsagePage, item.Usage, item.ProductName));
                }
            }

            // Matches applies the filter itself, whatever ShowAllDevices lets GetDevices list.
            var device = devices.FirstOrDefault(item => HidDeviceDiscoveryService.Matches(item, options.Device));
            if (device is not null)
                return device;

            if (!waiting)
            {
                Console.WriteLine(Localization.Get("WaitingForDevice"));
                waiting = true;
            }

            await devicesChanged.WaitAsync(cancellationToken);
        }
    }

    private static async Task PrintDeviceVersionAsync(HidOtaSession session, CancellationToken cancellationToken)
    {
        // A failed query is only printed; the upgrade still runs.
        var result = await session.Query701MetadataAsync(cancellationToken);
        if (result.Status == DeviceMetadataQueryStatus.Success)
        {
            var unknown = Localization.Get("Unknown");
            Console.WriteLine(Localization.Get(
                "DeviceVersion", result.Version701?.VersionText ?? unknown, result.Metadata?.VersionText ?? unknown));
        }
        else
        {
            Console.WriteLine(Localization.Get("DeviceVersionFailed", result.Status, result.Message));
        }
    }

    /// <summary>
    /// Sends each configured file in turn and stops at the first success. FlashDelete sends no
    /// file.
    /// </summary>
    private static async Task<bool> UpgradeAsync(HidOtaSession session, UpgradeOptions upgrade, CancellationToken cancellationToken)
    {
        // UpdateMode and OtaUpdateIndex share all five names, so the mode maps by name; for
        // example, Hm06 maps to index 1.
        var updateIndex = Enum.Parse<OtaProtocol.OtaUpdateIndex>(upgrade.Type.ToString());
        // FlashDelete is a single request carrying only the flash path; ResolvedFilePaths is not
        // used.
        if (upgrade.Type == UpdateMode.FlashDelete)
        {
            var request = new OtaUpgradeRequest { UpdateIndex = updateIndex, FlashPath = upgrade.FlashPath };
            return await session.StartUpgradeAsync(request, cancellationToken);
        }

        string? previousFailure = null;
        foreach (var path in upgrade.ResolvedFilePaths)
        {
            // A recovery runs before each file that follows a failure, unless that failure was a
            // key mismatch or gave no reason. For example, with files a, b and c: if a fails for
            // any other reason, a recovery runs before b; if b then fails on a key mismatch, c is
            // sent directly.
            if (previousFailure is not null && previousFailure != KeyMismatchReason)
                await session.RecoverAfterFailedUpgradeAsync(cancellationToken);

            var request = new OtaUpgradeRequest
            {
                UpdateIndex = updateIndex,
                FilePath = path,
                FlashPath = upgrade.FlashPath,
                DisplayName = Path.GetFileName(path)
            };
            if (await session.StartUpgradeAsync(request, cancellationToken))
                return true;
            previousFailure = session.LastUpgradeFailureReason;
        }

        // Also reached with no resolved files, in which case nothing is sent.
        return false;
    }
}
