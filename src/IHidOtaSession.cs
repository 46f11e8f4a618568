/*
 * Contract for one HID OTA connection. The report ids are set before a device is connected.
 * Version queries and upgrades then run while events report progress, status and connection
 * changes. After a failed upgrade, the failure reason can be read and a recovery run before the
 * next attempt.
 */
using HidSharp;
using JalraVel.Models;

namespace JalraVel.Services;

public interface IHidOtaSession
{
    bool IsConnected { get; }
    string ConnectedDevicePath { get; }
    string? LastUpgradeFailureReason { get; }

    event EventHandler<int>? ProgressChanged;
    event EventHandler<OtaStatusUpdate>? StatusChanged;
    event EventHandler<bool>? ConnectionChanged;

    void SetReportIds(byte outputReportId, byte inputReportId);
    void Connect(HidDevice device);
    void Disconnect();
    Task<DeviceMetadataQueryResult> Query701MetadataAsync(CancellationToken cancellationToken);
    Task<bool> StartUpgradeAsync(OtaUpgradeRequest request, CancellationToken cancellationToken);
    Task CancelUpgradeAsync();
    Task RecoverAfterFailedUpgradeAsync(CancellationToken cancellationToken);
}
