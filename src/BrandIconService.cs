/*
 * Reads the whole icon file and checks its extension, six-byte header and directory in turn,
 * throwing on the first failure. It never decodes pixels; it only confirms that every directory
 * entry's image bytes fit inside the file.
 */
using System.Buffers.Binary;
using System.IO;

namespace JalraVel.Services;

public static class BrandIconService
{
    private const int HeaderSize = 6;
    private const int DirectoryEntrySize = 16;

    /// <summary>
    /// Checks that the icon exists, has the .ico extension and starts with a valid icon directory
    /// (reserved 0, type 1, at least one image) whose images all lie inside the file.
    /// </summary>
    public static void Validate(string iconPath)
    {
        if (!File.Exists(iconPath))
            throw new FileNotFoundException("客户图标不存在。", iconPath);
        if (!string.Equals(Path.GetExtension(iconPath), ".ico", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("客户图标不是 ICO 文件: " + iconPath);

        var bytes = File.ReadAllBytes(iconPath);
        var span = bytes.AsSpan();
        if (bytes.Length < HeaderSize
            || BinaryPrimitives.ReadUInt16LittleEndian(span) != 0
            || BinaryPrimitives.ReadUInt16LittleEndian(span[2..]) != 1)
            throw new InvalidDataException("客户图标文件头无效: " + iconPath);

        int count = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
        // The count comes from a 16-bit field, so the product cannot overflow; two images need at
        // least 6 + 2 * 16 = 38 bytes.
        if (count == 0 || bytes.Length < HeaderSize + count * DirectoryEntrySize)
            throw new InvalidDataException("客户图标目录无效: " + iconPath);

        for (var i = 0; i < count; i++)
        {
            var entry = span.Slice(HeaderSize + i * DirectoryEntrySize, DirectoryEntrySize);
            // Each 16-byte entry holds image size at byte 8 and offset at byte 12. Reading them as
            // long keeps offset + size from wrapping, for example 0xFFFFFFFF + 1.
            long size = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            long offset = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            if (offset + size > bytes.Length)
                throw new InvalidDataException("客户图标图像数据超出文件范围: " + iconPath);
        }
    }
}
