/*
 * Exercises IniConfigurationService against a temporary folder that holds the INI file and any
 * upgrade files it names. Load parses the file into options plus a list of error strings instead
 * of throwing. Save and SavePackage write options back, and the tests check them by loading again.
 * Validate returns the rule messages that Save also enforces. Relative file paths resolve against
 * the folder passed to the service, as the ResolvedFilePath assertions show.
 */
using JalraVel.Models;
using JalraVel.Services;

namespace JalraVel.Tests;

public sealed class IniConfigurationServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalravel-ini-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Load_ReadsHexValuesBooleansAndType701FileList()
    {
        // Both files must exist, because Load reports missing upgrade files as errors.
        File.WriteAllBytes(Path.Combine(_folder, "a.bin"), [1]);
        File.WriteAllBytes(Path.Combine(_folder, "b.bin"), [2]);
        // Several odd inputs are all accepted: the lowercase UiMode, the mixed-case booleans, the
        // spaces around the pipe in FilePaths, and a FlashPath on a 701 upgrade.
        WriteConfig("""
            [Application]
            UiMode=developer
            Title=Test Tool
            [Device]
            VendorId=0x054c
            ProductId=1234
            UsagePage=0xFF00
            OutputReportId=0x02
            [Upgrade]
            Type=701
            FilePaths= a.bin | b.bin
            FlashPath=/ignored
            [DeveloperUI]
            ShowAllDevices=True
            AutoScrollLog=FALSE
            """);

        var result = new IniConfigurationService(_folder).Load();

        Assert.Empty(result.Errors);
        var options = result.Options;
        Assert.Equal(ApplicationUiMode.Developer, options.UiMode);
        Assert.Equal("Test Tool", options.Title);
        Assert.Equal(0x054C, options.Device.VendorId);
        // ProductId has no prefix but is still read as hexadecimal, so 1234 becomes 0x1234.
        Assert.Equal(0x1234, options.Device.ProductId);
        Assert.Equal(0xFF00, options.Device.UsagePage);
        // Keys left out keep their defaults: Usage stays null and InputReportId is 0x10.
        Assert.Null(options.Device.Usage);
        Assert.Equal(0x02, options.Device.OutputReportId);
        Assert.Equal(0x10, options.Device.InputReportId);
        Assert.Equal(UpdateMode.Type701, options.Upgrade.Type);
        Assert.Equal(["a.bin", "b.bin"], options.Upgrade.FilePaths);
        Assert.Equal([Path.Combine(_folder, "a.bin"), Path.Combine(_folder, "b.bin")], options.Upgrade.ResolvedFilePaths);
        // FlashPath comes back empty for a Type701 upgrade even though the file sets it.
        Assert.Equal(string.Empty, options.Upgrade.FlashPath);
        Assert.True(options.DeveloperUi.ShowAllDevices);
        Assert.False(options.DeveloperUi.AutoScrollLog);
        // LogLevel defaults to All when the section omits it.
        Assert.Equal("All", options.DeveloperUi.LogLevel);
    }

    [Fact]
    public void Load_ReportsMissingFileAndEachBadValueOnce()
    {
        var service = new IniConfigurationService(_folder);
        // Before any file exists, Load returns exactly one error, and that error names the
        // configuration path.
        Assert.Contains(service.ConfigurationPath, Assert.Single(service.Load().Errors));

        WriteConfig("""
            [Application]
            UiMode=Wizard
            [Device]
            VendorId=zz
            OutputReportId=0x1FF
            [Upgrade]
            Type=bogus
            FilePath=missing.hjcpkg
            [DeveloperUI]
            ShowAllDevices=yes
            """);
        var errors = service.Load().Errors;

        Assert.Contains("Application.UiMode 无效: Wizard", errors);
        Assert.Contains("Device.VendorId 不是有效的 16 位十六进制值: zz", errors);
        // ProductId is absent from the file and must appear exactly once in the error list.
        Assert.Single(errors, "Device.ProductId 必须配置。");
        // 0x1FF is outside the byte range allowed for a report ID.
        Assert.Contains("Device.OutputReportId 必须在 0x00 到 0xFF 之间。", errors);
        Assert.Contains("Upgrade.Type 无效: bogus", errors);
        Assert.Contains("DeveloperUI.ShowAllDevices 必须是 true 或 false。", errors);
        // The missing upgrade file is reported with its path resolved against the folder.
        Assert.Contains("升级文件不存在: " + Path.Combine(_folder, "missing.hjcpkg"), errors);
    }

    [Fact]
    public void SaveAndSavePackage_RoundTrip_PackageLeavesBrandIdOut()
    {
        File.WriteAllBytes(Path.Combine(_folder, "fw.bin"), [1]);
        var service = new IniConfigurationService(_folder);
        var options = new OtaApplicationOptions
        {
            UiMode = ApplicationUiMode.Developer,
            Title = " Tool ",
            BrandId = "acme",
            Device = { VendorId = 0x1209, ProductId = 0x0001, Usage = 0x0001, InputReportId = 0x20 },
            Upgrade = { Type = UpdateMode.FlashWrite, FilePath = "fw.bin", FlashPath = @"res\logo.bin" },
            DeveloperUi = { LogLevel = "Warn", LogSearch = "Key" }
        };

        // Save writes the file that the next Load reads, so the assertions below check the round
        // trip.
        service.Save(options);
        var saved = service.Load();

        Assert.Empty(saved.Errors);
        // Title comes back trimmed, and the backslash flash path comes back with forward slashes
        // and a single leading slash.
        Assert.Equal("Tool", saved.Options.Title);
        Assert.Equal("acme", saved.Options.BrandId);
        Assert.Equal(0x1209, saved.Options.Device.VendorId);
        // UsagePage was never set, so it stays null rather than turning into zero.
        Assert.Null(saved.Options.Device.UsagePage);
        Assert.Equal(0x20, saved.Options.Device.InputReportId);
        Assert.Equal(UpdateMode.FlashWrite, saved.Options.Upgrade.Type);
        Assert.Equal("/res/logo.bin", saved.Options.Upgrade.FlashPath);
        Assert.Equal(Path.Combine(_folder, "fw.bin"), saved.Options.Upgrade.ResolvedFilePath);
        Assert.Equal("Warn", saved.Options.DeveloperUi.LogLevel);
        Assert.Equal("Key", saved.Options.DeveloperUi.LogSearch);

        service.SavePackage(options);
        // SavePackage writes the same file without the BrandId key, so a later Load gives an empty
        // BrandId.
        Assert.DoesNotContain("BrandId", File.ReadAllText(service.ConfigurationPath));
        Assert.Equal(string.Empty, service.Load().Options.BrandId);
    }

    [Fact]
    public void Validate_ReportsEachRule_AndSaveRefusesInvalidOptions()
    {
        var service = new IniConfigurationService(_folder);
        var options = new OtaApplicationOptions
        {
            Title = " ",
            Upgrade = { Type = UpdateMode.Type701, FilePaths = ["a.bin", "b.bin", "c.bin"] }
        };

        // The list order shows that Validate checks the device IDs first, then the title, then the
        // Type701 file count.
        Assert.Equal(
            ["Device.VendorId 必须配置。", "Device.ProductId 必须配置。", "Application.Title 不能为空。", "Type701 最多配置两个升级文件。"],
            service.Validate(options));

        options.Upgrade = new UpgradeOptions { Type = UpdateMode.FlashWrite, FilePath = "fw.hjcpkg" };
        var errors = service.Validate(options);
        Assert.Contains("升级类型 FlashWrite 需要 .bin 文件。", errors);
        Assert.Contains("FlashWrite 必须配置 Upgrade.FlashPath。", errors);

        // 60 characters is past the 52-character limit for a normalized flash path.
        options.Upgrade = new UpgradeOptions { Type = UpdateMode.FlashDelete, FlashPath = new string('x', 60) };
        Assert.Contains(service.Validate(options), error => error.StartsWith("Flash 路径不能超过 52 个字符"));

        // A path that cannot be resolved is reported, not thrown.
        options.Upgrade = new UpgradeOptions { Type = UpdateMode.Hm06, FilePath = "fw\0.bin" };
        Assert.Contains(service.Validate(options), error => error.StartsWith("Upgrade.FilePath 无效"));

        // Save validates first and throws without creating the file.
        Assert.Throws<InvalidDataException>(() => service.Save(options));
        Assert.False(File.Exists(service.ConfigurationPath));
    }

    private void WriteConfig(string text) => File.WriteAllText(Path.Combine(_folder, IniConfigurationService.FileName), text);
}
