/*
 * Connection and upgrade states a session reports.
 */
namespace JalraVel.Services;

public enum OtaStatusCode
{
    Disconnected,
    Connected,
    Upgrading,
    UpgradeSuccess,
    UpgradeFailed
}
