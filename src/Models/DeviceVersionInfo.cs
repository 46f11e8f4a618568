/*
 * Three-part version, shown as text such as "1.2.3".
 */
namespace JalraVel.Models;

public sealed record DeviceVersionInfo(int Major, int Minor, int Patch)
{
    public string VersionText => $"{Major}.{Minor}.{Patch}";
}
