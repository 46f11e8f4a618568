/*
 * Pins the byte layout of OtaProtocol's report builders and parsers. Each command starts with a
 * command byte and a length byte, followed by its data. Multi-byte numbers are little-endian, file
 * data goes out in fixed-size pages, and flash paths are normalized before being encoded. The
 * parser tests check the accepted report shape and each reason a report is refused.
 */
using System.Text;
using JalraVel.Models;
using JalraVel.Services;
using static JalraVel.Services.OtaProtocol;

namespace JalraVel.Tests;

public sealed class OtaProtocolTests
{
    [Fact]
    public void Builders_WriteCommandLengthAndData()
    {
        Assert.Equal([0x01, 0x01, 0x00], BuildStartUpdate());
        Assert.Equal([0x01, 0x01, 0x01], BuildExitUpdate());
        Assert.Equal([0x05, 0x00], BuildGet701Version());

        // The length byte 19 counts the bytes after it. Bytes 3 to 6 hold the file length 3 as a
        // little-endian 32-bit value, and the path is written normalized, in ASCII.
        var info = BuildReturnUpdateInfo([0x01, 0x02, 0xFF], OtaUpdateIndex.FlashWrite, @" res\a.bin ");
        byte[] expected = [0x82, 19, 0x02, 0x03, 0x00, 0x00, 0x00, 0x02, 0x01, 0x00, 0x00, .. Encoding.ASCII.GetBytes("/res/a.bin")];
        Assert.Equal(expected, info);

        var file = Enumerable.Range(0, 120).Select(value => (byte)value).ToArray();
        // Page 2 of a 120-byte file with 52-byte pages starts at offset 104 and holds the last 16
        // bytes. Its length byte 18 covers the 2-byte page number plus those 16 bytes, while a
        // full page gives 54.
        Assert.Equal([0x83, 18, 0x02, 0x00, .. file[104..]], BuildReturnPagedUpdateFileData(file, 2, 52));
        Assert.Equal(54, BuildReturnPagedUpdateFileData(file, 0, 52)[1]);
    }

    [Fact]
    public void Builders_RefuseBadPagesPathsAndOversizedFiles()
    {
        var file = new byte[120];
        Assert.Throws<ArgumentOutOfRangeException>(() => BuildReturnPagedUpdateFileData(file, -1, 52));
        // A 120-byte file has pages 0 to 2, so page 3 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => BuildReturnPagedUpdateFileData(file, 3, 52));
        // Non-ASCII characters in the path are refused.
        Assert.Throws<ArgumentException>(() => BuildReturnUpdateInfo(file, OtaUpdateIndex.FlashWrite, "/固件.bin"));
        // 52 × 0x10000 bytes is the largest file accepted, and one byte more is refused; the next
        // line reads its length back as 0x340000 in little-endian order.
        Assert.Throws<ArgumentException>(() => BuildReturnUpdateInfo(new byte[52 * 0x10000 + 1], OtaUpdateIndex.Hjcpkg, null));
        Assert.Equal([0x00, 0x00, 0x34, 0x00], BuildReturnUpdateInfo(new byte[52 * 0x10000], OtaUpdateIndex.Hjcpkg, null)[3..7]);
    }

    [Fact]
    public void NormalizeFlashPath_UsesOneLeadingSlashAndLimitsLength()
    {
        Assert.Equal(string.Empty, NormalizeFlashPath("   "));
        Assert.Equal(string.Empty, NormalizeFlashPath(null));
        // Backslashes become slashes, surrounding spaces are trimmed, and repeated leading
        // separators collapse into one slash.
        Assert.Equal("/a/b.bin", NormalizeFlashPath(@" \\a\b.bin"));
        // The added slash counts toward the 52-character limit: 51 characters give 52, and 52
        // characters throw.
        Assert.Equal(52, NormalizeFlashPath(new string('x', 51)).Length);
        Assert.Throws<ArgumentException>(() => NormalizeFlashPath(new string('x', 52)));
        // Control characters such as a tab are refused.
        Assert.Throws<ArgumentException>(() => NormalizeFlashPath("a\tb"));
    }

    [Fact]
    public void TryParseReport_ReadsCommandAndPayload()
    {
        // The report layout is report ID, command, data length, then that many payload bytes.
        var raw = new byte[64];
        raw[0] = 0x10;
        raw[1] = 0x03;
        raw[2] = 2;
        raw[3] = 0x34;
        raw[4] = 0x12;

        Assert.True(TryParseReport(raw, 64, 0x10, out var report));
        Assert.Equal(OtaCommand.GetFileData, report!.Command);
        Assert.Equal([0x34, 0x12], report.Payload);
        Assert.Equal(64, report.Raw.Length);
        // Payload 0x34, 0x12 reads as 0x1234, low byte first.
        Assert.Equal(0x1234, LittleEndianBytesToInt(report.Payload[0], report.Payload[1]));
        Assert.Equal("GetFileData(0x03)", GetCommandName(report.Command));
    }

    /// <summary>
    /// The cases refuse, in order: a buffer shorter than its header, a length past the 64-byte
    /// buffer, the wrong report ID, an unknown command, and a data length that runs past the end of
    /// the report (3 + 62 &gt; 64).
    /// </summary>
    [Theory]
    [InlineData(0x10, 0x03, 2, 2)]
    [InlineData(0x10, 0x03, 2, 65)]
    [InlineData(0x0F, 0x03, 2, 64)]
    [InlineData(0x10, 0x7F, 0, 64)]
    [InlineData(0x10, 0x03, 62, 64)]
    public void TryParseReport_RefusesMalformedReports(byte reportId, byte command, byte dataLength, int length)
    {
        var raw = new byte[64];
        raw[0] = reportId;
        raw[1] = command;
        raw[2] = dataLength;
        Assert.False(TryParseReport(raw, length, 0x10, out var report));
        Assert.Null(report);
    }

    [Fact]
    public void Parse701VersionResponse_ReadsBothVersionsOrRefusesShortData()
    {
        static DeviceMetadataQueryResult Parse(params byte[] data) => Parse701VersionResponse(
            new ParsedReport { Command = OtaCommand.Return701Version, Payload = data, Raw = data });

        // Three bytes per version: six bytes give both versions, four give only the 701 version,
        // and two are too short to parse.
        var full = Parse(1, 2, 3, 4, 5, 6);
        Assert.Equal(DeviceMetadataQueryStatus.Success, full.Status);
        Assert.Equal("1.2.3", full.Version701!.VersionText);
        Assert.Equal("4.5.6", full.Metadata!.VersionText);

        var only701 = Parse(1, 2, 3, 4);
        Assert.Equal(DeviceMetadataQueryStatus.Success, only701.Status);
        Assert.Null(only701.Metadata);

        var invalid = Parse(1, 2);
        Assert.Equal(DeviceMetadataQueryStatus.InvalidResponse, invalid.Status);
        Assert.Null(invalid.Version701);
        Assert.NotEmpty(invalid.Message);
    }
}
