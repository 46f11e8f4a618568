/*
 * Loads a branding template catalog from a `BrandingTemplates` folder under a base directory,
 * driven by its `manifest.json`. `Load` parses the manifest and checks its schema version, tool
 * version, entry count and customer ID uniqueness, then builds a profile per entry. Each entry's
 * paths are confined to the catalog folder, and its files are checked by `ValidateProfileFiles`.
 * Every failure throws, so one bad entry aborts the whole load rather than being skipped.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using JalraVel.Models;

namespace JalraVel.Services;

public sealed class BrandingCatalogService
{
    public const string DirectoryName = "BrandingTemplates";
    public const string ManifestFileName = "manifest.json";

    private readonly string _catalogDirectory;
    private readonly string _expectedToolVersion;

    public BrandingCatalogService(string? baseDirectory = null, string? expectedToolVersion = null)
    {
        // The base directory is made absolute here so the prefix check in `ResolveCatalogPath`
        // compares absolute paths.
        _catalogDirectory = Path.Combine(Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory), DirectoryName);
        // Normalized once so later comparisons use the same three-part form, e.g. "2.3" becomes
        // "2.3.0".
        _expectedToolVersion = NormalizeVersion(expectedToolVersion ?? GetApplicationVersion());
    }

    public string CatalogDirectory => _catalogDirectory;

    public IReadOnlyList<BrandingProfile> Load()
    {
        string manifestPath = Path.Combine(_catalogDirectory, ManifestFileName);
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("客户品牌模板清单不存在，请先运行品牌模板发布脚本。", manifestPath);

        BrandingManifest manifest;
        try
        {
            using FileStream stream = File.OpenRead(manifestPath);
            // Case-insensitive matching lets "schemaVersion" bind to `SchemaVersion`; a manifest
            // containing just the JSON literal null deserializes to null and is rejected.
            manifest = JsonSerializer.Deserialize<BrandingManifest>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? throw new InvalidDataException("客户品牌模板清单内容为空。");
        }
        catch (JsonException ex)
        {
            // Wrapping keeps malformed JSON under the same `InvalidDataException` type as the
            // other manifest checks.
            throw new InvalidDataException("客户品牌模板清单格式无效: " + ex.Message, ex);
        }

        if (manifest.SchemaVersion != 1)
            throw new InvalidDataException($"不支持的品牌模板清单版本: {manifest.SchemaVersion}");

        // The normalized manifest version, not the raw text, is what each profile carries.
        string manifestVersion = NormalizeVersion(manifest.ToolVersion);
        if (!string.Equals(manifestVersion, _expectedToolVersion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"品牌模板版本 {manifest.ToolVersion} 与当前工具版本 {_expectedToolVersion} 不一致。");
        }

        if (manifest.Brands.Count == 0)
            throw new InvalidDataException("客户品牌模板清单中没有可用模板。");

        // Grouping is ordinal and ignores case, so "ACME" and "acme" collide; only the first
        // duplicated key is reported.
        var duplicate = manifest.Brands
            .GroupBy(item => item.CustomerId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate != null)
            throw new InvalidDataException("客户品牌模板清单存在重复 ID: " + duplicate.Key);

        // Profiles are built and validated lazily as `ToArray` runs, so the first failing entry
        // stops the load, then results sort by display name in the current culture.
        return manifest.Brands
            .Select(item => LoadProfile(item, manifestVersion))
            .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Reads only the profile's own paths and hash, with cheap checks before the full-file hash and
    /// icon validation.
    /// </summary>
    public static void ValidateProfileFiles(BrandingProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!File.Exists(profile.ExecutablePath))
            throw new FileNotFoundException("客户 EXE 模板不存在。", profile.ExecutablePath);
        if (!string.Equals(Path.GetExtension(profile.ExecutablePath), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("客户模板不是 EXE 文件: " + profile.ExecutablePath);

        using (FileStream stream = File.OpenRead(profile.ExecutablePath))
        {
            // `ReadByte` returns -1 at end of stream; the length check ensures both header bytes
            // exist before comparing them to 'M' and 'Z'.
            if (stream.Length < 2 || stream.ReadByte() != 'M' || stream.ReadByte() != 'Z')
                throw new InvalidDataException("客户 EXE 模板不是有效的 Windows 可执行文件: " + profile.ExecutablePath);
        }

        // `ToHexString` yields uppercase hex, and the case-insensitive comparison accepts
        // lowercase hashes in the manifest.
        string actualHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(profile.ExecutablePath)));
        if (!string.Equals(actualHash, profile.ExecutableSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("客户 EXE 模板 SHA-256 校验失败: " + profile.DisplayName);

        string? fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(profile.ExecutablePath).FileVersion;
        if (!string.IsNullOrWhiteSpace(fileVersion) &&
            !string.Equals(NormalizeVersion(fileVersion), NormalizeVersion(profile.ToolVersion), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"客户 EXE 模板版本 {fileVersion} 与清单版本 {profile.ToolVersion} 不一致。");
        }

        BrandIconService.Validate(profile.IconPath);
    }

    private BrandingProfile LoadProfile(BrandingManifestItem item, string toolVersion)
    {
        // Properties missing from the JSON keep their `string.Empty` defaults and fail here as
        // well.
        if (string.IsNullOrWhiteSpace(item.CustomerId) ||
            string.IsNullOrWhiteSpace(item.DisplayName) ||
            string.IsNullOrWhiteSpace(item.DefaultTitle) ||
            string.IsNullOrWhiteSpace(item.Executable) ||
            string.IsNullOrWhiteSpace(item.Icon) ||
            string.IsNullOrWhiteSpace(item.ExecutableSha256))
        {
            throw new InvalidDataException("客户品牌模板清单包含空的必填字段。");
        }

        // Every profile gets the manifest-wide version; per-entry fields are trimmed.
        BrandingProfile profile = new()
        {
            CustomerId = item.CustomerId.Trim(),
            DisplayName = item.DisplayName.Trim(),
            DefaultTitle = item.DefaultTitle.Trim(),
            ToolVersion = toolVersion,
            ExecutablePath = ResolveCatalogPath(item.Executable),
            IconPath = ResolveCatalogPath(item.Icon),
            ExecutableSha256 = item.ExecutableSha256.Trim()
        };
        ValidateProfileFiles(profile);
        return profile;
    }

    private string ResolveCatalogPath(string relativePath)
    {
        // Rooted paths are rejected because `Path.Combine` would otherwise discard the catalog
        // directory.
        if (Path.IsPathRooted(relativePath))
            throw new InvalidDataException("品牌模板清单路径必须是相对路径: " + relativePath);

        string full = Path.GetFullPath(Path.Combine(_catalogDirectory, relativePath));
        // The trailing separator stops a sibling such as "BrandingTemplatesX" from passing as a
        // prefix; "../x.exe" resolves outside and fails.
        string prefix = Path.TrimEndingDirectorySeparator(_catalogDirectory) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("品牌模板清单路径超出模板目录: " + relativePath);
        return full;
    }

    private static string GetApplicationVersion()
        => typeof(BrandingCatalogService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    internal static string NormalizeVersion(string version)
    {
        if (!Version.TryParse(version, out Version? parsed))
            throw new InvalidDataException("工具版本格式无效: " + version);
        // `Build` is -1 when absent, so `Max` turns "2.3" into "2.3.0"; any revision part is
        // dropped, and a single number like "2" fails `TryParse`.
        return string.Create(CultureInfo.InvariantCulture, $"{parsed.Major}.{parsed.Minor}.{Math.Max(parsed.Build, 0)}");
    }

    /// <summary>
    /// Mirrors the manifest JSON; `SchemaVersion` defaults to 0 when missing and is then rejected
    /// by `Load`.
    /// </summary>
    private sealed class BrandingManifest
    {
        public int SchemaVersion { get; set; }
        public string ToolVersion { get; set; } = string.Empty;
        public List<BrandingManifestItem> Brands { get; set; } = [];
    }

    private sealed class BrandingManifestItem
    {
        public string CustomerId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DefaultTitle { get; set; } = string.Empty;
        public string Executable { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string ExecutableSha256 { get; set; } = string.Empty;
    }
}
