/*
 * Runs a firmware-upgrade session with one HID device. Connect opens the stream and starts a
 * background read loop, and that loop parses each incoming report and dispatches it to the
 * handlers below. StartUpgradeAsync sends a start command and then waits while the device pulls
 * file info and pages. The upgrade result comes from a single completion source that the first of
 * these resolves: success, device failure, cancellation, the result timeout, a read error or a
 * disconnect. Completion sources, the current request, the firmware bytes and the timeout token
 * are shared with the read-loop thread under _gate, and every outgoing write is serialized by
 * _writeLock.
 */
using System.IO;
using System.Linq;
using HidSharp;
using JalraVel.Models;

namespace JalraVel.Services;

public sealed class HidOtaSession : IHidOtaSession, IDisposable
{
    private readonly LogService _logService;
    private readonly object _gate = new();
    /// <summary>
    /// Count of one, so writes from callers, the read-loop handlers and timer tasks never
    /// interleave their 64-byte reports.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private HidDevice? _device;
    private HidStream? _stream;
    private CancellationTokenSource? _readLoopCts;
    private Task? _readLoopTask;
    /// <summary>
    /// Non-null while an upgrade is in progress; set by StartUpgradeAsync and cleared by
    /// TryCompleteUpgrade or Disconnect.
    /// </summary>
    private TaskCompletionSource<bool>? _upgradeCompletionSource;
    private TaskCompletionSource<DeviceMetadataQueryResult>? _metadataQueryCompletionSource;
    private OtaUpgradeRequest? _currentRequest;
    private byte[]? _firmwareBytes;
    /// <summary>
    /// Ceiling of firmware length over FilePageSize, so a file holding two and a half pages counts
    /// as 3, and an empty FlashDelete payload counts as 0.
    /// </summary>
    private int _totalPageCount;
    /// <summary>
    /// Written into byte 0 of every outgoing report; _inputReportId is what TryParseReport matches
    /// incoming reports against.
    /// </summary>
    private byte _outputReportId = 0x0F;
    private byte _inputReportId = 0x10;
    /// <summary>
    /// Set by the first completion so later completions from other paths are ignored.
    /// </summary>
    private bool _upgradeFinished;
    private string? _lastUpgradeFailureReason;
    /// <summary>
    /// Non-null only while the post-transfer result wait is armed; TryCompleteUpgrade, Disconnect
    /// and StartUpgradeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _resultTimeoutCts;
    private const int ResultTimeoutSeconds = 10;
    private const int KeyMismatchRetryDelayMilliseconds = 300;

    public HidOtaSession(LogService logService) => _logService = logService;
    public bool IsConnected => _stream is not null;
    public string ConnectedDevicePath => _device?.DevicePath ?? string.Empty;
    public string? LastUpgradeFailureReason { get { lock (_gate) return _lastUpgradeFailureReason; } }
    public event EventHandler<int>? ProgressChanged;
    public event EventHandler<OtaStatusUpdate>? StatusChanged;
    public event EventHandler<bool>? ConnectionChanged;
    /// <summary>
    /// Not locked; new ids apply to the next send and the next parsed report.
    /// </summary>
    public void SetReportIds(byte outputReportId, byte inputReportId) { _outputReportId = outputReportId; _inputReportId = inputReportId; }

    public void Connect(HidDevice device)
    {
        // Tears down any earlier stream and read loop first, which also fails a pending upgrade
        // with the disconnect reason.
        Disconnect();
        if (!device.TryOpen(out var stream)) throw new InvalidOperationException("打开 HID 设备失败。");
        // A 200 ms timeout makes the blocking Read in ReadLoop return regularly so it can observe
        // cancellation; these timeouts are swallowed there.
        stream.ReadTimeout = 200;
        _device = device; _stream = stream; _readLoopCts = new CancellationTokenSource();
        // The loop gets this exact stream instance, so after a reconnect a stale loop can
        // recognize that its stream is no longer current.
        _readLoopTask = Task.Run(() => ReadLoop(stream, _readLoopCts.Token));
        _logService.Info("SYSTEM", "设备已连接: " + device.DevicePath);
        UpdateStatus(OtaStatusCode.Connected); ConnectionChanged?.Invoke(this, true);
    }

    public void Disconnect()
    {
        // Captured before teardown so ConnectionChanged(false) fires only if a stream was open,
        // while the Disconnected status is raised either way.
        bool wasConnected = _stream is not null;
        // Runs before the fields are cleared so an awaiting StartUpgradeAsync returns false with
        // this reason.
        TryCompleteUpgrade(false, "设备已断开连接");
        // Errors from cancel and close are discarded; the finally block resets all session state
        // and answers a pending version query with ResponseTimeout.
        try { _readLoopCts?.Cancel(); _stream?.Close(); _stream?.Dispose(); } catch { } finally
        { _readLoopCts?.Dispose(); _readLoopCts = null; _readLoopTask = null; _stream = null; _device = null; _firmwareBytes = null; _currentRequest = null; _totalPageCount = 0; _upgradeFinished = false; _upgradeCompletionSource = null; _metadataQueryCompletionSource?.TrySetResult(new DeviceMetadataQueryResult { Status = DeviceMetadataQueryStatus.ResponseTimeout }); _metadataQueryCompletionSource = null; _resultTimeoutCts?.Cancel(); _resultTimeoutCts?.Dispose(); _resultTimeoutCts = null; }
        UpdateStatus(OtaStatusCode.Disconnected); if (wasConnected) ConnectionChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Reserves the single query slot, sends Get701Version, then waits up to 8 seconds for
    /// Handle701VersionResponse to resolve the slot, returning ResponseTimeout otherwise.
    /// </summary>
    public async Task<DeviceMetadataQueryResult> Query701MetadataAsync(CancellationToken cancellationToken)
    {
        EnsureConnected();
        TaskCompletionSource<DeviceMetadataQueryResult> completionSource;
        lock (_gate)
        {
            // Refused during an upgrade and while another query is pending.
            if (_upgradeCompletionSource is not null) throw new InvalidOperationException("升级期间不能读取设备版本。");
            if (_metadataQueryCompletionSource is not null) throw new InvalidOperationException("设备版本查询正在进行。");
            // Continuations run asynchronously so the awaiting caller does not resume on the
            // read-loop thread inside TrySetResult.
            completionSource = new TaskCompletionSource<DeviceMetadataQueryResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _metadataQueryCompletionSource = completionSource;
        }
        try
        {
            await SendPacketAsync(OtaProtocol.BuildGet701Version(), OtaProtocol.OtaCommand.Get701Version).ConfigureAwait(false);
            var timeout = Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);
            var completed = await Task.WhenAny(completionSource.Task, timeout).ConfigureAwait(false);
            // A cancelled token ends the delay task as canceled, WhenAny returns it, and this
            // throws instead of reporting a timeout.
            cancellationToken.ThrowIfCancellationRequested();
            if (completed == completionSource.Task) return await completionSource.Task.ConfigureAwait(false);
            return new DeviceMetadataQueryResult { Status = DeviceMetadataQueryStatus.ResponseTimeout };
        }
        finally
        {
            // Cleared only if the slot still holds this query's source, since Disconnect may have
            // cleared it and a newer query may have taken it.
            lock (_gate) if (ReferenceEquals(_metadataQueryCompletionSource, completionSource)) _metadataQueryCompletionSource = null;
        }
    }

    /// <summary>
    /// Validates and loads the file, reserves the session, sends StartUpdate, then awaits the
    /// completion source; it returns true only when the device reports state 0.
    /// </summary>
    public async Task<bool> StartUpgradeAsync(OtaUpgradeRequest request, CancellationToken cancellationToken)
    {
        EnsureConnected();
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        byte[] bytes;
        // FlashDelete sends no file, so the page count is 0.
        if (request.UpdateIndex == OtaProtocol.OtaUpdateIndex.FlashDelete)
        {
            bytes = Array.Empty<byte>();
        }
        else
        {
            if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
                throw new FileNotFoundException("找不到升级文件。", request.FilePath);
            bytes = File.ReadAllBytes(request.FilePath);
        }

        // The packet is discarded; any exception building it raises surfaces here, before state is
        // reserved or anything is sent.
        OtaProtocol.BuildReturnUpdateInfo(bytes, request.UpdateIndex, request.FlashPath);
        TaskCompletionSource<bool> completionSource;
        lock (_gate)
        {
            if (_upgradeCompletionSource is not null) throw new InvalidOperationException("当前已有升级任务在执行。");
            _currentRequest = request;
            _firmwareBytes = bytes;
            _totalPageCount = (int)Math.Ceiling(_firmwareBytes.Length / (double)OtaProtocol.FilePageSize);
            _upgradeFinished = false;
            _lastUpgradeFailureReason = null;
            // Drops a result timer left over from an earlier attempt.
            _resultTimeoutCts?.Cancel();
            _resultTimeoutCts?.Dispose();
            _resultTimeoutCts = null;
            completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _upgradeCompletionSource = completionSource;
        }

        // Falls back from DisplayName to FilePath, then to the literal "Flash Delete".
        var displayName = !string.IsNullOrWhiteSpace(request.DisplayName) ? request.DisplayName : request.FilePath ?? "Flash Delete";
        var flashSummary = request.UpdateIndex is OtaProtocol.OtaUpdateIndex.FlashWrite or OtaProtocol.OtaUpdateIndex.FlashDelete
            ? "，Flash 路径: " + (string.IsNullOrWhiteSpace(request.FlashPath) ? "<全部>" : OtaProtocol.NormalizeFlashPath(request.FlashPath))
            : string.Empty;
        _logService.Info("SYSTEM", $"开始升级: {displayName}，类型: {request.UpdateIndex}，文件大小: {bytes.Length} bytes{flashSummary}");
        ProgressChanged?.Invoke(this, 0);
        UpdateStatus(OtaStatusCode.Upgrading);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Cancellation fails the upgrade and fires an exit command without awaiting it; if the
        // token is already cancelled, Register runs this at once, and disposal on return stops
        // later cancellations from acting.
        using var registration = linkedCts.Token.Register(() => { TryCompleteUpgrade(false, "升级已取消"); _ = TryExitUpdateAsync(); });
        try
        {
            // After this the device drives the exchange with StartOrExitAck, GetFileInfo and
            // GetFileData reports.
            await SendPacketAsync(OtaProtocol.BuildStartUpdate(), OtaProtocol.OtaCommand.StartOrExit).ConfigureAwait(false);
            return await completionSource.Task.ConfigureAwait(false);
        }
        catch
        {
            // A failed send marks the upgrade failed, which is a no-op if it already completed,
            // and the exception still reaches the caller.
            TryCompleteUpgrade(false, "启动升级失败");
            throw;
        }
    }

    /// <summary>
    /// Sends exit even when no upgrade is running; the completion then does nothing.
    /// </summary>
    public async Task CancelUpgradeAsync()
    {
        await TryExitUpdateAsync().ConfigureAwait(false);
        TryCompleteUpgrade(false, "收到取消请求");
    }

    /// <summary>
    /// Sends exit and waits 2 seconds; the delay honours the token and throws when it is cancelled.
    /// </summary>
    public async Task RecoverAfterFailedUpgradeAsync(CancellationToken cancellationToken)
    {
        _logService.Info("SYSTEM", "重试前恢复设备升级状态，等待 2 秒。");
        await TryExitUpdateAsync().ConfigureAwait(false);
        await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Silent when disconnected and logs send failures instead of throwing, so it is safe to fire
    /// from callbacks and timer tasks.
    /// </summary>
    private async Task TryExitUpdateAsync()
    {
        if (!IsConnected) return;
        try { await SendPacketAsync(OtaProtocol.BuildExitUpdate(), OtaProtocol.OtaCommand.StartOrExit).ConfigureAwait(false); }
        catch (Exception exception) { _logService.Warn("SYSTEM", "发送退出升级失败: " + exception.Message); }
    }

    /// <summary>
    /// Builds a fixed 64-byte report with the report id in byte 0 and the payload from byte 1,
    /// zero-filled after it.
    /// </summary>
    private async Task SendPacketAsync(byte[] payload, OtaProtocol.OtaCommand command)
    {
        EnsureConnected();
        var report = new byte[64];
        report[0] = _outputReportId;
        // A 10-byte payload fills bytes 1 to 10; a 70-byte payload is cut to its first 63 bytes.
        Array.Copy(payload, 0, report, 1, Math.Min(payload.Length, report.Length - 1));
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-read under the lock; a disconnect since EnsureConnected ends up as the wrapped
            // IOException below.
            var stream = _stream ?? throw new InvalidOperationException("HID 连接已断开。");
            _logService.Debug("TX", "发送命令: " + OtaProtocol.GetCommandName(command), report);
            await stream.WriteAsync(report, 0, report.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            throw new IOException($"发送 {OtaProtocol.GetCommandName(command)} 失败（{DescribeException(exception)}）", exception);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Blocking loop on a thread-pool thread. Timeouts, direct or wrapped, are ignored; other
    /// errors end the loop quietly if cancelled or stale, otherwise they fail the upgrade and
    /// disconnect.
    /// </summary>
    private void ReadLoop(HidStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[64];
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var read = stream.Read(buffer, 0, buffer.Length);
                if (read <= 0) continue;
                // Copies just the bytes read, so handlers get the exact length and are unaffected
                // when the buffer is reused.
                var raw = buffer.Take(read).ToArray();
                // Handled synchronously, so no further report is read until the handler finishes,
                // including its sends and the key-mismatch delay.
                HandleIncoming(raw);
            }
            catch (TimeoutException) { }
            catch (Exception exception) when (IsWrappedReadTimeout(exception)) { }
            catch (Exception exception)
            {
                // A stale loop left over from an earlier connection must not disconnect the
                // current one.
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(stream, _stream)) break;
                var message = "读取设备数据失败（" + DescribeException(exception) + "）";
                _logService.Error("SYSTEM", message);
                TryCompleteUpgrade(false, message);
                Disconnect();
                break;
            }
        }
    }

    private void HandleIncoming(byte[] raw)
    {
        if (OtaProtocol.TryParseReport(raw, raw.Length, _inputReportId, out var report) && report is not null)
        {
            // Parsed reports whose first byte is 0x01 are dropped without logging.
            if (raw[0] == 0x01) return;
            _logService.Debug("RX", "接收命令: " + OtaProtocol.GetCommandName(report.Command), raw);
            // Blocking on the handler keeps reports in order; a failure fails the upgrade but
            // keeps the loop running.
            try { HandleProtocolCommandAsync(report).GetAwaiter().GetResult(); }
            catch (Exception exception)
            {
                var message = $"处理 OTA 命令 {OtaProtocol.GetCommandName(report.Command)} 失败（{DescribeException(exception)}）";
                _logService.Error("SYSTEM", message);
                TryCompleteUpgrade(false, message);
            }
            return;
        }

        _logService.Debug("RX", "接收到非 OTA 报文", raw);
    }

    private async Task HandleProtocolCommandAsync(OtaProtocol.ParsedReport report)
    {
        switch (report.Command)
        {
            case OtaProtocol.OtaCommand.StartOrExitAck:
                HandleStartOrExitAck(report.Payload);
                break;
            case OtaProtocol.OtaCommand.GetFileInfo:
                await HandleGetFileInfoAsync().ConfigureAwait(false);
                break;
            case OtaProtocol.OtaCommand.GetFileData:
                await HandleGetFileDataAsync(report.Payload).ConfigureAwait(false);
                break;
            case OtaProtocol.OtaCommand.NotifyUpdateState:
                await HandleNotifyUpdateStateAsync(report.Payload).ConfigureAwait(false);
                break;
            case OtaProtocol.OtaCommand.Return701Version:
                Handle701VersionResponse(report);
                break;
            default:
                _logService.Info("SYSTEM", $"收到未特殊处理命令: {report.Command}", report.Raw);
                break;
        }
    }

    /// <summary>
    /// Logs the parsed result and resolves a pending query if there is one; with none pending, or a
    /// repeat response, the result is only logged.
    /// </summary>
    private void Handle701VersionResponse(OtaProtocol.ParsedReport report)
    {
        var result = OtaProtocol.Parse701VersionResponse(report);
        if (result.Status == DeviceMetadataQueryStatus.Success && result.Version701 is not null)
            _logService.Info("SYSTEM", "设备版本读取完成，701: " + result.Version701.VersionText + "，UI 资源: " + (result.Metadata?.VersionText ?? "未知"), report.Raw);
        else _logService.Warn("SYSTEM", result.Message, report.Raw);
        TaskCompletionSource<DeviceMetadataQueryResult>? completionSource;
        lock (_gate) completionSource = _metadataQueryCompletionSource;
        completionSource?.TrySetResult(result);
    }

    /// <summary>
    /// Replies from the loaded firmware and request; with nothing loaded, the request is only
    /// logged.
    /// </summary>
    private async Task HandleGetFileInfoAsync()
    {
        if (_firmwareBytes is null || _currentRequest is null)
        {
            _logService.Warn("SYSTEM", "设备请求文件信息，但当前未加载固件。");
            return;
        }

        var request = _currentRequest;
        await SendPacketAsync(OtaProtocol.BuildReturnUpdateInfo(_firmwareBytes, request.UpdateIndex, request.FlashPath), OtaProtocol.OtaCommand.ReturnGetFileInfo).ConfigureAwait(false);
        ProgressChanged?.Invoke(this, 3);
        _logService.Info("SYSTEM", $"已返回固件信息，类型: {request.UpdateIndex}，总页数: {_totalPageCount}");
    }

    private async Task HandleGetFileDataAsync(byte[] payload)
    {
        if (_firmwareBytes is null || payload.Length < 2)
        {
            _logService.Warn("SYSTEM", "设备请求文件分片时参数不足。");
            return;
        }

        // Two little-endian bytes, so the page index spans 0 to 65535.
        var pageIndex = OtaProtocol.LittleEndianBytesToInt(payload[0], payload[1]);
        await SendPacketAsync(OtaProtocol.BuildReturnPagedUpdateFileData(_firmwareBytes, pageIndex, OtaProtocol.FilePageSize), OtaProtocol.OtaCommand.ReturnFileData).ConfigureAwait(false);
        if (_totalPageCount > 0)
        {
            // Maps pages onto 5–95%: page index 4 of 10 gives 5 + round(0.5 × 90) = 50, and the
            // last index, 9, gives 95.
            var progress = 5 + (int)Math.Round(((pageIndex + 1.0) / _totalPageCount) * 90.0, MidpointRounding.AwayFromZero);
            ProgressChanged?.Invoke(this, progress);
            // Only Type701 arms the result timer after its last page; other types wait for
            // NotifyUpdateState without it.
            if (_currentRequest?.UpdateIndex == OtaProtocol.OtaUpdateIndex.Type701 && pageIndex + 1 >= _totalPageCount && progress >= 95)
                StartResultTimeout();
        }
    }

    /// <summary>
    /// Ack value 0 means upgrade mode was entered and moves progress to 1; value 1 is only logged,
    /// and other values or an empty payload are ignored.
    /// </summary>
    private void HandleStartOrExitAck(byte[] payload)
    {
        if (payload.Length == 0) return;

        if (payload[0] == 0)
        {
            ProgressChanged?.Invoke(this, 1);
            _logService.Info("SYSTEM", "设备已进入升级模式。");
        }
        else if (payload[0] == 1)
        {
            _logService.Info("SYSTEM", "设备已退出升级模式。");
        }
    }

    /// <summary>
    /// Arms at most once per running upgrade; the background wait, unless cancelled by a
    /// completion, fails the upgrade after 10 seconds and sends exit.
    /// </summary>
    private void StartResultTimeout()
    {
        CancellationToken token;
        lock (_gate)
        {
            if (_upgradeCompletionSource is null || _upgradeFinished || _resultTimeoutCts is not null) return;
            _resultTimeoutCts = new CancellationTokenSource();
            token = _resultTimeoutCts.Token;
        }
        _logService.Info("SYSTEM", $"固件数据已发送完成（95%），等待设备升级结果，超时 {ResultTimeoutSeconds} 秒。");
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(ResultTimeoutSeconds), token).ConfigureAwait(false);
                if (token.IsCancellationRequested) return;
                _logService.Warn("SYSTEM", "等待设备升级结果超时（10 秒）。");
                TryCompleteUpgrade(false, "设备在 95% 后等待升级结果超时");
                await TryExitUpdateAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// State 0 succeeds, 2 is a key mismatch, and anything else fails at 96%; exit is sent before
    /// completing, and if the result timer fires during these awaits its failure wins, since only
    /// the first completion counts.
    /// </summary>
    private async Task HandleNotifyUpdateStateAsync(byte[] payload)
    {
        if (payload.Length == 0) return;

        if (payload[0] == 0)
        {
            ProgressChanged?.Invoke(this, 100);
            _logService.Info("SYSTEM", "升级成功，准备退出升级模式。");
            await TryExitUpdateAsync().ConfigureAwait(false);
            TryCompleteUpgrade(true, "升级成功");
        }
        else if (payload[0] == 2)
        {
            _logService.Warn("SYSTEM", $"设备返回 Key 不匹配，将在 {KeyMismatchRetryDelayMilliseconds}ms 后尝试下一个固件。");
            await TryExitUpdateAsync().ConfigureAwait(false);
            // The read loop is blocked during this 300 ms pause.
            await Task.Delay(KeyMismatchRetryDelayMilliseconds).ConfigureAwait(false);
            TryCompleteUpgrade(false, "设备返回 Key 不匹配");
        }
        else
        {
            ProgressChanged?.Invoke(this, 96);
            _logService.Error("SYSTEM", "设备返回升级失败。");
            await TryExitUpdateAsync().ConfigureAwait(false);
            TryCompleteUpgrade(false, "设备返回升级失败");
        }
    }

    /// <summary>
    /// The first call per upgrade wins: it records the outcome, resolves the awaiting caller and
    /// clears the upgrade state under the lock, then logs and raises status outside it; with no
    /// upgrade running it does nothing.
    /// </summary>
    private void TryCompleteUpgrade(bool success, string message)
    {
        lock (_gate)
        {
            if (_upgradeCompletionSource is null || _upgradeFinished) return;
            _upgradeFinished = true;
            _resultTimeoutCts?.Cancel();
            _resultTimeoutCts?.Dispose();
            _resultTimeoutCts = null;
            // Kept after completion for LastUpgradeFailureReason until the next start clears it.
            _lastUpgradeFailureReason = success ? null : message;
            _upgradeCompletionSource.TrySetResult(success);
            _upgradeCompletionSource = null;
            _currentRequest = null;
            _firmwareBytes = null;
            _totalPageCount = 0;
        }

        _logService.Info("SYSTEM", message);
        UpdateStatus(success ? OtaStatusCode.UpgradeSuccess : OtaStatusCode.UpgradeFailed, success ? null : message);
    }

    /// <summary>
    /// Walks the inner-exception chain, treating a TimeoutException or an IOException with one of
    /// these timeout messages as a read timeout.
    /// </summary>
    private static bool IsWrappedReadTimeout(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is TimeoutException) return true;
            if (current is IOException && (current.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("operation failed after some time", StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    private static string DescribeException(Exception exception)
    {
        // Yields text such as "IOException, HRESULT=0x…: message；Inner=Type: message".
        var inner = exception.InnerException is null ? string.Empty : "；Inner=" + exception.InnerException.GetType().Name + ": " + exception.InnerException.Message;
        return $"{exception.GetType().Name}, HRESULT=0x{exception.HResult:X8}: {exception.Message}{inner}";
    }

    private void EnsureConnected()
    {
        // Requires both a stream and a device.
        if (_stream is null || _device is null) throw new InvalidOperationException("请先连接 HID 设备。");
    }

    /// <summary>
    /// Raised on whichever thread completes the step, often the read loop or a timer task.
    /// </summary>
    private void UpdateStatus(OtaStatusCode code, string? detail = null) => StatusChanged?.Invoke(this, new OtaStatusUpdate(code, detail));
    public void Dispose() => Disconnect();
}
