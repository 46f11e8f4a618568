/*
 * One checked entry of the customer branding catalog. It ties a customer id and its display texts
 * to the executable and icon files it ships with.
 */
namespace JalraVel.Models;

public sealed class BrandingProfile
{
    public string CustomerId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string DefaultTitle { get; init; } = string.Empty;
    public string ToolVersion { get; init; } = string.Empty;
    public string ExecutablePath { get; init; } = string.Empty;
    public string IconPath { get; init; } = string.Empty;
    public string ExecutableSha256 { get; init; } = string.Empty;
}
