using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Builds the ESC/POS bytes of a receipt: the rendered receipt image as one raster bit image
/// (GS v 0), in which a set bit prints a black dot.
/// </summary>
public sealed class EscPosReceiptPrinter : IReceiptPrinter
{
    public byte[] Build(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var image = ReceiptImageRenderer.RenderMonochrome(document);
        var bytes = new byte[8 + image.Bits.Length];
        // GS v 0, normal density, then the width in bytes and the height in dots, low byte first.
        bytes[0] = 0x1D;
        bytes[1] = 0x76;
        bytes[2] = 0x30;
        bytes[3] = 0;
        bytes[4] = (byte)(image.RowBytes & 0xFF);
        bytes[5] = (byte)(image.RowBytes >> 8);
        bytes[6] = (byte)(image.Height & 0xFF);
        bytes[7] = (byte)(image.Height >> 8);
        // The renderer's set bit is white; the printer's is ink.
        for (var i = 0; i < image.Bits.Length; i++)
        {
            bytes[8 + i] = (byte)~image.Bits[i];
        }

        return bytes;
    }
}
