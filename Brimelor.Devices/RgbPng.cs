/*
 * Converts an RgbPage to and from an 8-bit RGB PNG. Encode passes the page's size, density and
 * packed pixels to PngWriter, with three bytes per pixel in each row. Decode walks the chunks
 * after the signature and checks each chunk's CRC. It reads the size from IHDR, the density from a
 * metre-based pHYs, and gathers the IDAT data. It then inflates that data as one zlib stream and
 * accepts only unfiltered rows. Any other shape throws InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Brimelor.Devices;

/// <summary>
/// An <see cref="RgbPage"/> as an 8-bit RGB PNG that keeps the page density in its pHYs chunk, and
/// back: the Windows receipt printer builds the PNG, and the sender decodes it for the spooler.
/// </summary>
public static class RgbPng
{
    /// <summary>
    /// Colour type 2 is the PNG code for truecolour RGB without alpha.
    /// </summary>
    private const byte RgbColorType = 2;

    public static byte[] Encode(RgbPage page)
    {
        // Each row is width × 3 bytes; a 384-pixel-wide page gives 1,152 bytes per row.
        return PngWriter.Write(page.WidthPx, page.HeightPx, bitDepth: 8, RgbColorType, page.Dpi, page.Pixels, page.WidthPx * 3);
    }

    /// <summary>
    /// Reads a PNG that <see cref="Encode"/> wrote: 8-bit RGB, unfiltered rows, with its density.
    /// </summary>
    /// <exception cref="InvalidDataException">The bytes are not such a PNG.</exception>
    public static RgbPage Decode(byte[] png)
    {
        ArgumentNullException.ThrowIfNull(png);
        if (!png.AsSpan().StartsWith(PngWriter.Signature))
        {
            throw new InvalidDataException("The page is not a PNG file.");
        }

        // A file without IHDR, or without a metre-based pHYs, leaves these at 0 and fails the
        // check after the loop.
        int width = 0, height = 0, dpi = 0;
        using var idat = new MemoryStream();
        var offset = PngWriter.Signature.Length;
        // Every chunk needs at least 12 bytes: a 4-byte length, a 4-byte type and a 4-byte CRC. A
        // tail shorter than that is ignored.
        while (offset + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            // The sum is computed as a long so that a huge length cannot wrap around. A negative
            // length, meaning the high bit is set, is refused.
            if (length < 0 || offset + 12L + length > png.Length)
            {
                throw new InvalidDataException("A PNG chunk runs past the end of the file.");
            }

            var type = Encoding.ASCII.GetString(png, offset + 4, 4);
            var data = png.AsSpan(offset + 8, length);
            // The CRC covers the type and the data, and is stored big-endian straight after the
            // data.
            if (PngWriter.Crc(png.AsSpan(offset + 4, 4), data) != BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + length)))
            {
                throw new InvalidDataException("A PNG chunk fails its checksum.");
            }

            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    // Byte 8 is the bit depth, byte 9 the colour type, and byte 12 the interlace
                    // method, which must be 0.
                    if (data[8] != 8 || data[9] != RgbColorType || data[12] != 0)
                    {
                        throw new InvalidDataException("The PNG is not an 8-bit RGB page.");
                    }

                    break;
                // A unit byte of 1 means pixels per metre. Only the X density is read: 7,874 ×
                // 0.0254 = 199.9996, which rounds to 200 dpi.
                case "pHYs" when data[8] == 1:
                    dpi = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(data) * 0.0254);
                    break;
                // Several IDAT chunks together form one zlib stream, so their data is appended in
                // order.
                case "IDAT":
                    idat.Write(data);
                    break;
            }

            offset += 12 + length;
        }

        if (width < 1 || height < 1 || dpi < 1)
        {
            throw new InvalidDataException("The PNG has no size or density.");
        }

        // checked makes an oversized width or height throw OverflowException instead of wrapping.
        var rowBytes = checked(width * 3);
        var pixels = new byte[checked(rowBytes * height)];
        idat.Position = 0;
        using var zlib = new ZLibStream(idat, CompressionMode.Decompress);
        for (var y = 0; y < height; y++)
        {
            // Every row begins with a filter byte, and only 0 (no filter) is accepted. A stream
            // that has already ended returns -1 here and is refused too.
            if (zlib.ReadByte() != 0)
            {
                throw new InvalidDataException("The PNG rows are filtered.");
            }

            zlib.ReadExactly(pixels, y * rowBytes, rowBytes);
        }

        return new RgbPage(width, height, dpi, pixels);
    }
}
