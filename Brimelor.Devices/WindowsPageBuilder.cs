using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Renders the A4 page raster for the Windows receipt path: the monochrome receipt image is
/// scaled onto a white page in solid black ink.
/// </summary>
public static class WindowsPageBuilder
{
    public const int A4WidthMm = 210;
    public const int A4HeightMm = 297;
    public const int MinDpi = 72;
    public const int MaxDpi = 600;

    /// <summary>
    /// Builds the page: A4 at the given resolution in black ink (0,0,0) on white.
    /// </summary>
    public static RgbPage Build(ReceiptDocument document, WindowsPageLayout layout, int dpi)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (layout is not (WindowsPageLayout.FullInvoice or WindowsPageLayout.ReceiptTop))
        {
            throw new ArgumentOutOfRangeException(nameof(layout), layout, "The Windows page layout is undefined.");
        }

        if (dpi is < MinDpi or > MaxDpi)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi, $"dpi must be within {MinDpi}..{MaxDpi}.");
        }

        // At 200 dpi the page is round(210*200/25.4) = 1654 by 2339 px. At 600 dpi the buffer is
        // 4961*7016*3, about 104 MB. That still fits in int, and checked turns any overflow into
        // an exception.
        var widthPx = (int)Math.Round(A4WidthMm * dpi / 25.4);
        var heightPx = (int)Math.Round(A4HeightMm * dpi / 25.4);
        var pixels = new byte[checked(widthPx * heightPx * 3)];
        // Every byte starts at 255, so any area left unpainted stays white.
        Array.Fill(pixels, (byte)255);

        var image = ReceiptImageRenderer.RenderMonochrome(document);
        var gap = Math.Max(1, dpi / 2);

        // One layout takes 40% of the page width; the other fills the width less a margin on each side.
        int destWidth;
        if (layout == WindowsPageLayout.ReceiptTop)
        {
            destWidth = widthPx * 2 / 5;
        }
        else
        {
            // At 1654 px wide the margin is 51 px on each side, giving 1552. The Layered layout
            // gives 1654*2/5 = 661.
            var margin = Math.Max(2, widthPx / 32);
            destWidth = widthPx - (2 * margin);
        }

        // Keeps the aspect ratio, rounded to nearest. Example: a 576 x 1000 image drawn 661 wide
        // gives (661000+288)/576 = 1148.
        var destHeight = (image.Height * destWidth + (image.Width / 2)) / image.Width;

        // Centered horizontally, placed below a top gap of half an inch.
        var offsetX = (widthPx - destWidth) / 2;
        DrawScaled(pixels, widthPx, heightPx, image, destWidth, destHeight, offsetX, gap);

        return new RgbPage(widthPx, heightPx, dpi, pixels);
    }

    private static void DrawScaled(
        byte[] pixels,
        int pageWidth,
        int pageHeight,
        MonochromeImage source,
        int destWidth,
        int destHeight,
        int offsetX,
        int offsetY)
    {
        var sourceWidth = source.Width;
        var sourceHeight = source.Height;
        var sourceRowBytes = source.RowBytes;
        var bits = source.Bits;

        // Nearest-neighbour mapping: every destination pixel pulls its ink bit from the source.
        for (var y = 0; y < destHeight; y++)
        {
            var pageY = offsetY + y;
            // Rows only increase, so once one falls off the page the rest do too. The unsigned
            // cast also rejects negative positions.
            if ((uint)pageY >= (uint)pageHeight)
            {
                break;
            }

            // Integer division floors, so srcY always stays below sourceHeight.
            var srcY = y * sourceHeight / destHeight;
            for (var x = 0; x < destWidth; x++)
            {
                var pageX = offsetX + x;
                if ((uint)pageX >= (uint)pageWidth)
                {
                    continue;
                }

                var srcX = x * sourceWidth / destWidth;
                // Bits are packed eight per byte, most significant bit first, with rows RowBytes
                // apart.
                var byteIndex = (srcY * sourceRowBytes) + (srcX >> 3);
                // A set bit leaves the white background. Only clear bits are inked black.
                if ((bits[byteIndex] & (0x80 >> (srcX & 7))) != 0)
                {
                    continue;
                }

                var rgb = ((pageY * pageWidth) + pageX) * 3;
                pixels[rgb] = 0;
                pixels[rgb + 1] = 0;
                pixels[rgb + 2] = 0;
            }
        }
    }
}
