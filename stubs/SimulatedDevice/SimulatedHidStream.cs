// Stand-in for a real OTA device's HID connection: every report the host writes is answered from
// the device's own state, queued for the host's next read.
using System.Collections.Concurrent;
using HidSharp;
using static JalraVel.Services.OtaProtocol;

namespace JalraVel.SimulatedDevice;

public sealed class SimulatedHidStream : HidStream
{
    private const int FlashSize = 32 * 1024;
    private static readonly byte[] Key = "JV01"u8.ToArray();

    private readonly SimulatedHidDevice _device;
    private readonly BlockingCollection<byte[]> _reports = new();
    private readonly object _gate = new();
    private readonly MemoryStream _image = new();
    private OtaUpdateIndex _updateIndex;
    private uint _fileSize;
    private uint _checksum;
    private string _flashPath = string.Empty;

    public SimulatedHidStream(SimulatedHidDevice device)
        : base(device)
    {
        _device = device;
    }

    public override int ReadTimeout { get; set; } = Timeout.Infinite;
    public override int WriteTimeout { get; set; } = Timeout.Infinite;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (_reports.TryTake(out var report, ReadTimeout))
        {
            var length = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, length);
            return length;
        }

        if (_reports.IsCompleted)
            throw new ObjectDisposedException(nameof(SimulatedHidStream));
        throw new TimeoutException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        var report = buffer.AsSpan(offset, count).ToArray();
        // A report that does not parse as an OTA packet is silently dropped in this stub, whereas
        // HidSharp's HidStream writes any report to the device.
        if (!TryParseReport(report, report.Length, SimulatedHidDevice.OutputReportId, out var packet) || packet is null)
            return;

        lock (_gate)
            Handle(packet.Command, packet.Payload);
    }

    /// <summary>
    /// Feature reports throw in this stub, unlike HidSharp's HidStream, which exchanges them with
    /// the device.
    /// </summary>
    public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        _reports.CompleteAdding();
        base.Dispose(disposing);
    }

    private void Handle(OtaCommand command, byte[] data)
    {
        switch (command)
        {
            case OtaCommand.StartOrExit when data is [0, ..]:
                Send(OtaCommand.StartOrExitAck, 0);
                Send(OtaCommand.GetFileInfo);
                break;
            case OtaCommand.StartOrExit:
                Send(OtaCommand.StartOrExitAck, 1);
                break;
            case OtaCommand.ReturnGetFileInfo:
                _updateIndex = (OtaUpdateIndex)data[0];
                _fileSize = BitConverter.ToUInt32(data, 1);
                _checksum = BitConverter.ToUInt32(data, 5);
                _flashPath = System.Text.Encoding.ASCII.GetString(data, 9, data.Length - 9);
                _image.SetLength(0);
                if (_fileSize == 0)
                    Send(OtaCommand.NotifyUpdateState, 0);
                else
                    Send(OtaCommand.GetFileData, 0, 0);
                break;
            case OtaCommand.ReturnFileData:
                var page = LittleEndianBytesToInt(data[0], data[1]);
                _image.Write(data, 2, data.Length - 2);
                if (_image.Length < _fileSize)
                    Send(OtaCommand.GetFileData, (byte)(page + 1), (byte)((page + 1) >> 8));
                else
                    Send(OtaCommand.NotifyUpdateState, CheckImage());
                break;
            case OtaCommand.Get701Version:
                var (main, ui) = (_device.Version701, _device.UiResourceVersion);
                Send(OtaCommand.Return701Version,
                    (byte)main.Major, (byte)main.Minor, (byte)main.Patch, (byte)ui.Major, (byte)ui.Minor, (byte)ui.Patch);
                break;
        }
    }

    /// <summary>0 when the image is accepted, 1 when it does not fit or arrived damaged, 2 for a
    /// 701 image without the device's key.</summary>
    private byte CheckImage()
    {
        var image = _image.ToArray();
        uint sum = 0;
        foreach (var value in image)
            sum += value;

        if (image.Length > FlashSize || image.Length != _fileSize || sum != _checksum)
            return 1;
        if (_updateIndex == OtaUpdateIndex.Type701 && !image.AsSpan().StartsWith(Key))
            return 2;
        return 0;
    }

    private void Send(OtaCommand command, params byte[] data)
    {
        var report = new byte[64];
        report[0] = SimulatedHidDevice.InputReportId;
        BuildPacket(command, data).CopyTo(report, 1);
        _reports.Add(report);
    }
}
