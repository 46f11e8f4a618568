/*
 * Root of the loaded configuration; defaults give Simple mode, the "JalraVel OTA" title and the
 * device filter's default report ids.
 */
namespace JalraVel.Models;

public sealed class OtaApplicationOptions
{
    public ApplicationUiMode UiMode { get; set; } = ApplicationUiMode.Simple;
    public string Title { get; set; } = "JalraVel OTA";
    public string BrandId { get; set; } = string.Empty;
    public DeviceMatchOptions Device { get; set; } = new();
    public UpgradeOptions Upgrade { get; set; } = new();
    public DeveloperUiOptions DeveloperUi { get; set; } = new();
}
