/*
 * Reads and writes the application's INI settings file in a fixed base directory, turning flat
 * Section.Key text values into a typed options object and back. Load reads every line into a
 * case-insensitive dictionary, parses each setting with a fallback when it is missing, and
 * collects parse problems as messages instead of throwing, then runs Validate. Validate both
 * checks and rewrites the options: it normalizes the upgrade file list, fills in resolved absolute
 * paths and adjusts the flash path, so callers see those values after Load or a save. SaveCore
 * validates first, refuses to write on any error, then replaces the file through a temporary copy.
 */
using System.Globalization;
using System.IO;
using System.Text;
using JalraVel.Models;

namespace JalraVel.Services;

public sealed class IniConfigurationService
{
    /// <summary>
    /// The full path is this name inside the base directory given to the constructor.
    /// </summary>
    public const string FileName = "config.ini";

    /// <summary>
    /// Absolute base directory; relative upgrade file paths are resolved against it rather than
    /// against the process current directory.
    /// </summary>
    private readonly string _baseDirectory;
    private readonly string _path;

    public IniConfigurationService()
        : this(AppContext.BaseDirectory)
    {
    }

    public IniConfigurationService(string baseDirectory)
    {
        // Normalized once here, so ResolvePath and ConfigurationPath do not follow later changes
        // to the current directory.
        _baseDirectory = Path.GetFullPath(baseDirectory);
        _path = Path.Combine(_baseDirectory, FileName);
    }

    public string ConfigurationPath => _path;

    /// <summary>
    /// Returns an options object even when problems occur: a missing or unreadable file gives
    /// defaults plus one error, otherwise every key is parsed with a fallback and all messages are
    /// returned together.
    /// </summary>
    public ConfigurationLoadResult Load()
    {
        var options = new OtaApplicationOptions();
        var errors = new List<string>();
        if (!File.Exists(_path))
        {
            errors.Add($"配置文件不存在: {_path}");
            return new ConfigurationLoadResult { Options = options, Errors = errors };
        }

        Dictionary<string, string> values;
        try
        {
            values = ReadValues();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            errors.Add($"无法读取配置文件: {exception.Message}");
            return new ConfigurationLoadResult { Options = options, Errors = errors };
        }

        // Each setting is looked up as Section.Key; when absent, the fallback string goes through
        // the same parser as file text, e.g. a missing OutputReportId yields 0x0F.
        options.UiMode = ParseUiMode(Get(values, "Application.UiMode", "Simple"), errors);
        options.Title = Get(values, "Application.Title", options.Title);
        options.BrandId = Get(values, "Application.BrandId", options.BrandId);
        // VendorId and ProductId are required, so an empty or missing value adds an error and
        // leaves null; UsagePage and Usage may be empty and stay null without an error.
        options.Device.VendorId = ParseHex(Get(values, "Device.VendorId", string.Empty), "Device.VendorId", true, errors);
        options.Device.ProductId = ParseHex(Get(values, "Device.ProductId", string.Empty), "Device.ProductId", true, errors);
        options.Device.UsagePage = ParseHex(Get(values, "Device.UsagePage", string.Empty), "Device.UsagePage", false, errors);
        options.Device.Usage = ParseHex(Get(values, "Device.Usage", string.Empty), "Device.Usage", false, errors);
        // Report IDs go through ParseByte, so a value above 0xFF is reported and replaced by 0.
        options.Device.OutputReportId = ParseByte(Get(values, "Device.OutputReportId", "0x0F"), "Device.OutputReportId", errors);
        options.Device.InputReportId = ParseByte(Get(values, "Device.InputReportId", "0x10"), "Device.InputReportId", errors);
        options.Upgrade.Type = ParseUpdateMode(Get(values, "Upgrade.Type", "hjcpkg"), errors);
        options.Upgrade.FilePath = Get(values, "Upgrade.FilePath", string.Empty);
        // When FilePaths is absent, the FilePath value is split instead, e.g. FilePath=a.bin gives
        // [a.bin]; a FilePaths key present with an empty value gives an empty list.
        options.Upgrade.FilePaths = ParseFilePaths(Get(values, "Upgrade.FilePaths", options.Upgrade.FilePath));
        options.Upgrade.FlashPath = Get(values, "Upgrade.FlashPath", string.Empty);
        // Defaults to true when the key is missing; text other than true or false adds an error
        // and yields false.
        options.Upgrade.RequireProtectedHjcpkg = ParseBool(Get(values, "Upgrade.RequireProtectedHjcpkg", "true"), "Upgrade.RequireProtectedHjcpkg", errors);
        options.DeveloperUi.ShowAllDevices = ParseBool(Get(values, "DeveloperUI.ShowAllDevices", "false"), "DeveloperUI.ShowAllDevices", errors);
        options.DeveloperUi.AutoScrollLog = ParseBool(Get(values, "DeveloperUI.AutoScrollLog", "true"), "DeveloperUI.AutoScrollLog", errors);
        // Log filter settings are copied as plain text with no check against known levels or
        // categories.
        options.DeveloperUi.LogLevel = Get(values, "DeveloperUI.LogLevel", "All");
        options.DeveloperUi.LogCategory = Get(values, "DeveloperUI.LogCategory", "All");
        options.DeveloperUi.LogSearch = Get(values, "DeveloperUI.LogSearch", string.Empty);
        // Validate also writes normalized and resolved upgrade paths into options, so the returned
        // object carries them.
        errors.AddRange(Validate(options));
        // Distinct drops repeated messages, e.g. a missing VendorId is reported by both ParseHex
        // and Validate with identical text.
        return new ConfigurationLoadResult { Options = options, Errors = [.. errors.Distinct()] };
    }

    public void Save(OtaApplicationOptions options)
    {
        SaveCore(options, includeBrandId: true);
    }

    /// <summary>
    /// Same as Save but leaves BrandId out of the file, so a later Load keeps the BrandId of a
    /// freshly created options object.
    /// </summary>
    public void SavePackage(OtaApplicationOptions options)
    {
        SaveCore(options, includeBrandId: false);
    }

    private void SaveCore(OtaApplicationOptions options, bool includeBrandId)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before anything is written and also normalizes paths on options, so the
        // text below holds the normalized values; any error aborts with all messages joined by
        // newlines.
        var validationErrors = Validate(options);
        if (validationErrors.Count > 0)
        {
            throw new InvalidDataException(string.Join(Environment.NewLine, validationErrors));
        }

        var builder = new StringBuilder();
        builder.AppendLine("[Application]");
        builder.AppendLine($"UiMode={options.UiMode}");
        builder.AppendLine($"Title={options.Title.Trim()}");
        if (includeBrandId)
        {
            builder.AppendLine($"BrandId={options.BrandId.Trim()}");
        }

        builder.AppendLine();
        builder.AppendLine("[Device]");
        // Written as 0x plus four hex digits, e.g. 6699 becomes 0x1A2B, which ParseHex reads back;
        // a null UsagePage or Usage is written empty and loads as null again.
        builder.AppendLine($"VendorId={FormatHex(options.Device.VendorId)}");
        builder.AppendLine($"ProductId={FormatHex(options.Device.ProductId)}");
        builder.AppendLine($"UsagePage={FormatHex(options.Device.UsagePage)}");
        builder.AppendLine($"Usage={FormatHex(options.Device.Usage)}");
        // Report IDs use two hex digits, e.g. 15 becomes 0x0F.
        builder.AppendLine($"OutputReportId=0x{options.Device.OutputReportId:X2}");
        builder.AppendLine($"InputReportId=0x{options.Device.InputReportId:X2}");
        builder.AppendLine();
        builder.AppendLine("[Upgrade]");
        // FormatUpdateMode gives spellings that ParseUpdateMode accepts after lower-casing, e.g.
        // HM06 reads back as hm06.
        builder.AppendLine($"Type={FormatUpdateMode(options.Upgrade.Type)}");
        // Only Type701 keeps a list; other modes store their single FilePath under FilePaths as
        // well, and an empty 701 list falls back to FilePath.
        var filePaths = options.Upgrade.Type != UpdateMode.Type701
            ? new[] { options.Upgrade.FilePath }
            : options.Upgrade.FilePaths.DefaultIfEmpty(options.Upgrade.FilePath);
        builder.AppendLine($"FilePath={options.Upgrade.FilePath.Trim()}");
        // Entries are trimmed and blanks dropped before joining with |, the separator
        // ParseFilePaths splits on.
        builder.AppendLine($"FilePaths={string.Join("|", filePaths.Select(path => path.Trim()).Where(path => path.Length > 0))}");
        builder.AppendLine($"FlashPath={options.Upgrade.FlashPath.Trim()}");
        builder.AppendLine();
        builder.AppendLine("[DeveloperUI]");
        // Booleans are written as lower-case true or false, which bool.TryParse in ParseBool
        // accepts.
        builder.AppendLine($"ShowAllDevices={options.DeveloperUi.ShowAllDevices.ToString().ToLowerInvariant()}");
        builder.AppendLine($"AutoScrollLog={options.DeveloperUi.AutoScrollLog.ToString().ToLowerInvariant()}");
        builder.AppendLine($"LogLevel={options.DeveloperUi.LogLevel}");
        builder.AppendLine($"LogCategory={options.DeveloperUi.LogCategory}");
        builder.AppendLine($"LogSearch={options.DeveloperUi.LogSearch}");

        // Writing a sibling .tmp file and then moving it over config.ini means a failure while
        // writing leaves the existing file as it was.
        var temporaryPath = _path + ".tmp";
        // Written with a UTF-8 byte order mark; ReadValues reads with UTF-8 encoding, so the mark
        // does not end up in the first line.
        File.WriteAllText(temporaryPath, builder.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.Move(temporaryPath, _path, overwrite: true);
    }

    /// <summary>
    /// Checks device IDs, title, upgrade files and flash path, rewriting options as it goes; an
    /// empty list means every check passed.
    /// </summary>
    public IReadOnlyList<string> Validate(OtaApplicationOptions options)
    {
        var errors = new List<string>();
        if (options.Device.VendorId is null)
        {
            errors.Add("Device.VendorId 必须配置。");
        }

        if (options.Device.ProductId is null)
        {
            errors.Add("Device.ProductId 必须配置。");
        }

        if (string.IsNullOrWhiteSpace(options.Title))
        {
            errors.Add("Application.Title 不能为空。");
        }

        // FlashDelete needs no input file, so file checks and path rewriting are skipped for it.
        if (options.Upgrade.Type != UpdateMode.FlashDelete)
        {
            // Type701 takes FilePaths, or FilePath when that list is empty, with blank entries
            // dropped; every other mode uses FilePath alone, even when blank, so its count is
            // always one.
            var inputPaths = options.Upgrade.Type == UpdateMode.Type701
                ? options.Upgrade.FilePaths.DefaultIfEmpty(options.Upgrade.FilePath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray()
                : [options.Upgrade.FilePath];
            // Only reachable for Type701, when every candidate path is blank.
            if (inputPaths.Length == 0)
            {
                errors.Add("Upgrade.FilePath 必须配置。");
            }
            else if (options.Upgrade.Type == UpdateMode.Type701 && inputPaths.Length > 2)
            {
                errors.Add("Type701 最多配置两个升级文件。");
            }
            else
            {
                var resolvedPaths = new List<string>();
                // Hjcpkg expects .hjcpkg while 701, Hm06 and FlashWrite expect .bin; a blank
                // FilePath resolves to an empty string and is reported by both the extension and
                // the existence checks.
                var expectedExtension = options.Upgrade.Type == UpdateMode.Hjcpkg ? ".hjcpkg" : ".bin";
                foreach (var inputPath in inputPaths)
                {
                    try
                    {
                        var resolved = ResolvePath(inputPath);
                        resolvedPaths.Add(resolved);
                        // Compared ignoring case, so FW.BIN passes the .bin check.
                        if (!string.Equals(Path.GetExtension(resolved), expectedExtension, StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add($"升级类型 {FormatUpdateMode(options.Upgrade.Type)} 需要 {expectedExtension} 文件。");
                        }

                        if (!File.Exists(resolved))
                        {
                            errors.Add($"升级文件不存在: {resolved}");
                        }
                    }
                    catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
                    {
                        errors.Add($"Upgrade.FilePath 无效: {exception.Message}");
                    }
                }

                // A path that throws during resolution is skipped, so resolvedPaths can be shorter
                // than inputPaths, or empty.
                options.Upgrade.FilePaths = inputPaths;
                options.Upgrade.ResolvedFilePaths = resolvedPaths;
                // FilePath is reset to the first candidate, so for Type701 it follows FilePaths;
                // ResolvedFilePath is empty when no path resolved.
                options.Upgrade.FilePath = inputPaths[0];
                options.Upgrade.ResolvedFilePath = resolvedPaths.FirstOrDefault() ?? string.Empty;
            }
        }

        // Only the flash modes keep a flash path; it is normalized in place, an ArgumentException
        // from NormalizeFlashPath becomes an error message, and FlashWrite also needs it non-blank
        // afterwards.
        if (options.Upgrade.Type is UpdateMode.FlashWrite or UpdateMode.FlashDelete)
        {
            try
            {
                options.Upgrade.FlashPath = OtaProtocol.NormalizeFlashPath(options.Upgrade.FlashPath);
                if (options.Upgrade.Type == UpdateMode.FlashWrite && string.IsNullOrWhiteSpace(options.Upgrade.FlashPath))
                {
                    errors.Add("FlashWrite 必须配置 Upgrade.FlashPath。");
                }
            }
            catch (ArgumentException exception)
            {
                errors.Add(exception.Message);
            }
        }
        else
        {
            // Other modes clear FlashPath, so Save writes it empty for them.
            options.Upgrade.FlashPath = string.Empty;
        }

        return errors;
    }

    /// <summary>
    /// Blank input yields an empty string; relative paths are joined to the base directory and
    /// normalized, e.g. base C:\App with fw\..\a.bin gives C:\App\a.bin, while rooted paths are
    /// only normalized.
    /// </summary>
    public string ResolvePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_baseDirectory, path));
    }

    /// <summary>
    /// Stores each key=value line as Section.Key in a case-insensitive dictionary; a later
    /// duplicate key replaces an earlier one.
    /// </summary>
    private Dictionary<string, string> ReadValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var section = string.Empty;
        foreach (var sourceLine in File.ReadLines(_path, Encoding.UTF8))
        {
            var line = sourceLine.Trim();
            // Comment markers count only at the start of a trimmed line; a ; later in a line stays
            // part of the value.
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
                continue;
            }

            // Only the first = splits, so a value may itself contain =; lines without = or with =
            // at position 0 (an empty key) are ignored.
            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            // A key before any section header is stored with a leading dot, e.g. .Key, which none
            // of the lookups in Load use.
            values[$"{section}.{key}"] = value;
        }

        return values;
    }

    private static IReadOnlyList<string> ParseFilePaths(string value)
    {
        // Trims each part and drops empty ones, e.g. " a.bin | |b.bin" gives [a.bin, b.bin].
        return value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// A key present with an empty value returns the empty string, not the fallback.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> values, string key, string fallback)
    {
        return values.TryGetValue(key, out var value) ? value : fallback;
    }

    /// <summary>
    /// Matches enum names ignoring case; Enum.TryParse also accepts numeric text, and anything
    /// unparsable adds an error and falls back to Simple.
    /// </summary>
    private static ApplicationUiMode ParseUiMode(string value, ICollection<string> errors)
    {
        if (Enum.TryParse<ApplicationUiMode>(value, ignoreCase: true, out var mode))
        {
            return mode;
        }

        errors.Add($"Application.UiMode 无效: {value}");
        return ApplicationUiMode.Simple;
    }

    private static UpdateMode ParseUpdateMode(string value, ICollection<string> errors)
    {
        // Matching uses the trimmed, lower-cased text, so HJCPKG and " Flash Write " both match;
        // unknown text adds an error and falls back to Hjcpkg.
        var mode = value.Trim().ToLowerInvariant() switch
        {
            "701" => UpdateMode.Type701,
            "hm06" => UpdateMode.Hm06,
            "flashwrite" or "flash write" => UpdateMode.FlashWrite,
            "flashdelete" or "flash delete" => UpdateMode.FlashDelete,
            "hjcpkg" => UpdateMode.Hjcpkg,
            _ => default(UpdateMode?)
        };
        if (mode is not null)
        {
            return mode.Value;
        }

        errors.Add($"Upgrade.Type 无效: {value}");
        return UpdateMode.Hjcpkg;
    }

    /// <summary>
    /// Accepts an optional 0x or 0X prefix and returns a value in 0..0xFFFF, e.g. 0x1A2B gives
    /// 6699; FFFFFFFF parses as -1 and fails the range check, and blank returns null with an error
    /// only when required.
    /// </summary>
    private static int? ParseHex(string value, string key, bool required, ICollection<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (required)
            {
                errors.Add($"{key} 必须配置。");
            }

            return null;
        }

        var normalized = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        if (int.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed) && parsed is >= 0 and <= 0xFFFF)
        {
            return parsed;
        }

        errors.Add($"{key} 不是有效的 16 位十六进制值: {value}");
        return null;
    }

    /// <summary>
    /// Reuses ParseHex with required set, so a blank value adds the missing-value error and returns
    /// 0; 0x1FF parses to 511 and fails the byte range with its own error, also returning 0.
    /// </summary>
    private static byte ParseByte(string value, string key, ICollection<string> errors)
    {
        var parsed = ParseHex(value, key, required: true, errors);
        if (parsed is >= 0 and <= 0xFF)
        {
            return (byte)parsed.Value;
        }

        if (parsed is not null)
        {
            errors.Add($"{key} 必须在 0x00 到 0xFF 之间。");
        }

        return 0;
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so True passes; 1 or yes add an error
    /// and yield false.
    /// </summary>
    private static bool ParseBool(string value, string key, ICollection<string> errors)
    {
        if (bool.TryParse(value, out var parsed))
        {
            return parsed;
        }

        errors.Add($"{key} 必须是 true 或 false。");
        return false;
    }

    /// <summary>
    /// Null becomes an empty string so optional IDs round-trip as empty values.
    /// </summary>
    private static string FormatHex(int? value)
    {
        return value is null ? string.Empty : $"0x{value:X4}";
    }

    /// <summary>
    /// Gives the spelling used in the file; an enum value outside the five listed modes throws.
    /// </summary>
    public static string FormatUpdateMode(UpdateMode mode)
    {
        return mode switch
        {
            UpdateMode.Type701 => "701",
            UpdateMode.Hm06 => "HM06",
            UpdateMode.FlashWrite => "FlashWrite",
            UpdateMode.FlashDelete => "FlashDelete",
            UpdateMode.Hjcpkg => "hjcpkg",
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };
    }
}
