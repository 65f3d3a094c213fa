using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Brimelor.Devices;

/// <summary>
/// Writes PNG files from raw rows: a signature, IHDR, an optional pHYs density, one zlib IDAT with
/// every row unfiltered, and IEND.
/// </summary>
internal static class PngWriter
{
    internal static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>A 1-bit grayscale PNG of packed rows, in which a set bit is white.</summary>
    public static byte[] WriteMonochrome(int width, int height, byte[] bits, int rowBytes)
    {
        ArgumentNullException.ThrowIfNull(bits);
        return Write(width, height, bitDepth: 1, colorType: 0, dpi: null, bits, rowBytes);
    }

    /// <summary>
    /// Writes the image; <paramref name="rows"/> holds <paramref name="height"/> rows of
    /// <paramref name="rowBytes"/> bytes each.
    /// </summary>
    internal static byte[] Write(int width, int height, byte bitDepth, byte colorType, int? dpi, byte[] rows, int rowBytes)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        if (rows.Length < (long)rowBytes * height)
        {
            throw new ArgumentException("The rows are shorter than the image.", nameof(rows));
        }

        using var output = new MemoryStream();
        output.Write(Signature);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = bitDepth;
        header[9] = colorType;
        WriteChunk(output, "IHDR", header);

        if (dpi is { } density)
        {
            // Pixels per metre on both axes, unit byte 1 (metre).
            var physical = new byte[9];
            var perMetre = (uint)Math.Round(density / 0.0254);
            BinaryPrimitives.WriteUInt32BigEndian(physical, perMetre);
            BinaryPrimitives.WriteUInt32BigEndian(physical.AsSpan(4), perMetre);
            physical[8] = 1;
            WriteChunk(output, "pHYs", physical);
        }

        using (var compressed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            {
                for (var y = 0; y < height; y++)
                {
                    // Filter type 0: the row as it is.
                    zlib.WriteByte(0);
                    zlib.Write(rows, y * rowBytes, rowBytes);
                }
            }

            WriteChunk(output, "IDAT", compressed.ToArray());
        }

        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    internal static uint Crc(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in type)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFu;
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc(typeBytes, data));
        output.Write(word);
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (var n = 0u; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }
}
