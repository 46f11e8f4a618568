/*
 * Tests the branding catalog loader and the icon check on a temporary folder made for each test.
 * The folder holds a catalog directory with a tiny executable, a one-image icon and a JSON
 * manifest, written from a base entry plus one edit. Dispose deletes the folder, so no files carry
 * over between tests.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using JalraVel.Services;

namespace JalraVel.Tests;

public sealed class BrandingCatalogServiceTests : IDisposable
{
    /// <summary>
    /// The manifest hashes these same bytes, so the SHA-256 check passes unless a test replaces the
    /// hash.
    /// </summary>
    private static readonly byte[] Executable = [(byte)'M', (byte)'Z', 0x90, 0x00, 0x03];

    private readonly string _folder = Directory.CreateTempSubdirectory("jalravel-brand-").FullName;
    private readonly string _catalog;

    public BrandingCatalogServiceTests()
    {
        _catalog = Directory.CreateDirectory(Path.Combine(_folder, BrandingCatalogService.DirectoryName)).FullName;
        File.WriteAllBytes(Path.Combine(_catalog, "acme.exe"), Executable);
        File.WriteAllBytes(Path.Combine(_catalog, "acme.ico"), Icon(reserved: 0, type: 1, imageSize: 4));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Load_ReturnsCheckedProfilesSortedByDisplayName()
    {
        // Adds a second brand beside acme; profiles come back sorted by display name, so Acme
        // comes before Acme Beta.
        WriteManifest(manifest => manifest["brands"]!.AsArray().Add(Brand("beta", "Acme Beta")));

        var profiles = new BrandingCatalogService(_folder).Load();

        Assert.Equal(["acme", "beta"], profiles.Select(profile => profile.CustomerId));
        var acme = profiles[0];
        Assert.Equal("Acme Tool", acme.DefaultTitle);
        Assert.Equal("1.0.0", acme.ToolVersion);
        Assert.Equal(Path.Combine(_catalog, "acme.exe"), acme.ExecutablePath);
        Assert.Equal(Path.Combine(_catalog, "acme.ico"), acme.IconPath);
    }

    /// <summary>
    /// Each case spoils one thing: a tool version mismatch, an id repeated in different case, a
    /// path leaving the catalog, a wrong hash, or an icon of type 2, which marks a cursor. The
    /// message only has to start with the given text.
    /// </summary>
    [Theory]
    [InlineData("version", "品牌模板版本 2.0 与当前工具版本 1.0.0 不一致。")]
    [InlineData("duplicate", "客户品牌模板清单存在重复 ID: acme")]
    [InlineData("outside", "品牌模板清单路径超出模板目录: ../acme.exe")]
    [InlineData("hash", "客户 EXE 模板 SHA-256 校验失败: Acme")]
    [InlineData("icon", "客户图标文件头无效")]
    public void Load_RefusesBadManifests(string fault, string message)
    {
        WriteManifest(manifest =>
        {
            var brand = manifest["brands"]![0]!;
            switch (fault)
            {
                case "version": manifest["toolVersion"] = "2.0"; break;
                case "duplicate": manifest["brands"]!.AsArray().Add(Brand("ACME", "Other")); break;
                case "outside": brand["executable"] = "../acme.exe"; break;
                case "hash": brand["executableSha256"] = new string('0', 64); break;
                case "icon": File.WriteAllBytes(Path.Combine(_catalog, "acme.ico"), Icon(reserved: 0, type: 2, imageSize: 4)); break;
            }
        });

        var exception = Assert.Throws<InvalidDataException>(() => new BrandingCatalogService(_folder).Load());
        Assert.StartsWith(message, exception.Message);
    }

    [Fact]
    public void ValidateIcon_RefusesMissingWrongTypeAndTruncatedIcons()
    {
        var icon = Path.Combine(_catalog, "test.ico");
        // Not written yet, so a missing file gives FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => BrandIconService.Validate(icon));

        File.WriteAllBytes(Path.Combine(_catalog, "test.png"), Icon(0, 1, 4));
        // Valid icon bytes are still refused under a .png name.
        Assert.Throws<InvalidDataException>(() => BrandIconService.Validate(Path.Combine(_catalog, "test.png")));

        // Each of these is refused: reserved set to 1; 4 bytes, cut inside the 6-byte header; 21
        // bytes, cutting the 16-byte entry that ends at 22; 25 bytes, one short of the 4-byte
        // image; and a bare header that announces one image.
        foreach (var bytes in new[] { Icon(1, 1, 4), Icon(0, 1, 4)[..4], Icon(0, 1, 4)[..21], Icon(0, 1, 4)[..25], Icon(0, 1, 0)[..6] })
        {
            File.WriteAllBytes(icon, bytes);
            Assert.Throws<InvalidDataException>(() => BrandIconService.Validate(icon));
        }

        File.WriteAllBytes(icon, Icon(0, 1, 4));
        BrandIconService.Validate(icon);
    }

    private static byte[] Icon(ushort reserved, ushort type, int imageSize)
    {
        // ICONDIR with one ICONDIRENTRY whose image follows at offset 22.
        var bytes = new byte[22 + imageSize];
        BitConverter.TryWriteBytes(bytes.AsSpan(0), reserved);
        BitConverter.TryWriteBytes(bytes.AsSpan(2), type);
        BitConverter.TryWriteBytes(bytes.AsSpan(4), (ushort)1);
        // The entry starts at 6, so its image size lands at 14 and its image offset at 18. Width,
        // height, colours, planes and bit count stay zero.
        BitConverter.TryWriteBytes(bytes.AsSpan(14), imageSize);
        BitConverter.TryWriteBytes(bytes.AsSpan(18), 22);
        return bytes;
    }

    /// <summary>
    /// Every brand points at the same two files with the correct hash, written as uppercase hex.
    /// </summary>
    private static JsonObject Brand(string id, string displayName) => new()
    {
        ["customerId"] = id,
        ["displayName"] = displayName,
        ["defaultTitle"] = displayName + " Tool",
        ["executable"] = "acme.exe",
        ["icon"] = "acme.ico",
        ["executableSha256"] = Convert.ToHexString(SHA256.HashData(Executable))
    };

    private void WriteManifest(Action<JsonObject> edit)
    {
        var manifest = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["toolVersion"] = "1.0.0.0",
            ["brands"] = new JsonArray(Brand("acme", "Acme"))
        };
        // The edit runs before the write; the icon case rewrites a file instead of changing the
        // JSON.
        edit(manifest);
        File.WriteAllText(Path.Combine(_catalog, BrandingCatalogService.ManifestFileName), manifest.ToJsonString());
    }
}
