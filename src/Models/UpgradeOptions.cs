/*
 * Upgrade settings: Program sends the ResolvedFilePaths in order with the FlashPath, and Type
 * picks the OTA update index.
 */
namespace JalraVel.Models;

public sealed class UpgradeOptions
{
    public UpdateMode Type { get; set; } = UpdateMode.Hjcpkg;
    public string FilePath { get; set; } = string.Empty;
    public IReadOnlyList<string> FilePaths { get; set; } = [];
    public string ResolvedFilePath { get; set; } = string.Empty;
    public IReadOnlyList<string> ResolvedFilePaths { get; set; } = [];
    public string FlashPath { get; set; } = string.Empty;
    public bool RequireProtectedHjcpkg { get; set; } = true;
}
