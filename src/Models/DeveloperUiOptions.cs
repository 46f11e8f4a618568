/*
 * Developer-mode settings; a level or category of "All", or an empty search, turns that filter
 * part off.
 */
namespace JalraVel.Models;

public sealed class DeveloperUiOptions
{
    public bool ShowAllDevices { get; set; }
    public bool AutoScrollLog { get; set; } = true;
    public string LogLevel { get; set; } = "All";
    public string LogCategory { get; set; } = "All";
    public string LogSearch { get; set; } = string.Empty;
}
