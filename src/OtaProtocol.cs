using System.Text;
using JalraVel.Models;

namespace JalraVel.Services;

/// <summary>
/// The OTA wire format. A packet is the payload of one 64-byte HID report (the report id is byte
/// 0): command, data length N, then N data bytes.
/// </summary>
public static class OtaProtocol
{
    private const int MaxFlashPathLength = 52;
    public const int FilePageSize = 52;

    public enum OtaCommand : byte
    {
        StartOrExit = 0x01,
        GetFileInfo = 0x02,
        GetFileData = 0x03,
        NotifyUpdateState = 0x04,
        Get701Version = 0x05,
        StartOrExitAck = 0x81,
        ReturnGetFileInfo = 0x82,
        ReturnFileData = 0x83,
        Return701Version = 0x85
    }

    public enum OtaUpdateIndex : byte
    {
        Type701 = 0,
        Hm06 = 1,
        FlashWrite = 2,
        FlashDelete = 3,
        Hjcpkg = 4
    }

    public sealed class ParsedReport
    {
        public required OtaCommand Command { get; init; }
        public required byte[] Payload { get; init; }
        public required byte[] Raw { get; init; }
    }

    public static byte[] BuildPacket(OtaCommand command, params byte[] data)
    {
        var packet = new byte[2 + data.Length];
        packet[0] = (byte)command;
        packet[1] = (byte)data.Length;
        data.CopyTo(packet, 2);
        return packet;
    }

    public static byte[] BuildStartUpdate() => BuildPacket(OtaCommand.StartOrExit, 0);

    public static byte[] BuildExitUpdate() => BuildPacket(OtaCommand.StartOrExit, 1);

    public static byte[] BuildGet701Version() => BuildPacket(OtaCommand.Get701Version);

    /// <summary>
    /// Data: update index, file size (4 bytes LE), 32-bit sum of the file bytes (4 bytes LE), then
    /// the normalized flash path in ASCII.
    /// </summary>
    public static byte[] BuildReturnUpdateInfo(byte[] bytes, OtaUpdateIndex updateIndex, string? flashPath)
    {
        var path = Encoding.ASCII.GetBytes(NormalizeFlashPath(flashPath));
        if ((bytes.Length + FilePageSize - 1) / FilePageSize > 0x10000)
            throw new ArgumentException($"升级文件过大，超过 {0x10000} 页。", nameof(bytes));

        uint checksum = 0;
        foreach (var value in bytes)
            checksum += value;

        var data = new byte[9 + path.Length];
        data[0] = (byte)updateIndex;
        BitConverter.TryWriteBytes(data.AsSpan(1, 4), (uint)bytes.Length);
        BitConverter.TryWriteBytes(data.AsSpan(5, 4), checksum);
        path.CopyTo(data, 9);
        return BuildPacket(OtaCommand.ReturnGetFileInfo, data);
    }

    /// <summary>
    /// Data: page index (2 bytes LE), then the bytes of that page; the last page may be short.
    /// </summary>
    public static byte[] BuildReturnPagedUpdateFileData(byte[] bytes, int pageIndex, int pageSize)
    {
        var start = (long)pageIndex * pageSize;
        if (pageIndex < 0 || start >= bytes.Length)
            throw new ArgumentOutOfRangeException(nameof(pageIndex), pageIndex, "请求的固件分片超出文件范围。");

        var length = (int)Math.Min(pageSize, bytes.Length - start);
        var data = new byte[2 + length];
        data[0] = (byte)pageIndex;
        data[1] = (byte)(pageIndex >> 8);
        Array.Copy(bytes, start, data, 2, length);
        return BuildPacket(OtaCommand.ReturnFileData, data);
    }

    /// <summary>
    /// Data: 701 version major, minor, patch, then the UI resource version, which older devices
    /// leave out.
    /// </summary>
    public static DeviceMetadataQueryResult Parse701VersionResponse(ParsedReport report)
    {
        var data = report.Payload;
        if (data.Length < 3)
        {
            return new DeviceMetadataQueryResult
            {
                Status = DeviceMetadataQueryStatus.InvalidResponse,
                Message = $"设备版本响应长度不足: {data.Length} bytes"
            };
        }

        return new DeviceMetadataQueryResult
        {
            Status = DeviceMetadataQueryStatus.Success,
            Version701 = new DeviceVersionInfo(data[0], data[1], data[2]),
            Metadata = data.Length >= 6 ? new DeviceVersionInfo(data[3], data[4], data[5]) : null
        };
    }

    public static bool TryParseReport(byte[] raw, int length, byte inputReportId, out ParsedReport? report)
    {
        report = null;
        if (length < 3 || length > raw.Length || raw[0] != inputReportId || !Enum.IsDefined((OtaCommand)raw[1]))
            return false;

        var dataLength = raw[2];
        if (3 + dataLength > length)
            return false;

        report = new ParsedReport
        {
            Command = (OtaCommand)raw[1],
            Payload = raw[3..(3 + dataLength)],
            Raw = raw[..length]
        };
        return true;
    }

    /// <summary>
    /// Trims the path and makes it absolute with forward slashes, for example "dir\a.bin" becomes
    /// "/dir/a.bin". A blank path stays empty, meaning the whole flash.
    /// </summary>
    public static string NormalizeFlashPath(string? flashPath)
    {
        var trimmed = flashPath?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
            return string.Empty;

        var normalized = "/" + trimmed.Replace('\\', '/').TrimStart('/');
        if (normalized.Any(character => character is < ' ' or > '~'))
            throw new ArgumentException("Flash 路径只能包含可打印 ASCII 字符: " + flashPath, nameof(flashPath));
        if (normalized.Length > MaxFlashPathLength)
            throw new ArgumentException($"Flash 路径不能超过 {MaxFlashPathLength} 个字符: " + flashPath, nameof(flashPath));
        return normalized;
    }

    public static string GetCommandName(OtaCommand command) => $"{command}(0x{(byte)command:X2})";

    public static int LittleEndianBytesToInt(byte low, byte high) => low | high << 8;
}
