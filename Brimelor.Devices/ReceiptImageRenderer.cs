using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Brimelor.Core;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Brimelor.Devices;

/// <summary>Renders a receipt document to a monochrome image, drawing its text with glyphs
/// shaped from the embedded Readex Pro font.</summary>
public static class ReceiptImageRenderer
{
    /// <summary>The width a receipt image must have to fit the printer's printing strip.</summary>
    public const int ImageWidth = 384;

/// <summary>The blank space above the first line, in pixels.</summary>
private const float PaddingTop = 30f;

/// <summary>The blank space below the last line or image, in pixels.</summary>
private const float PaddingBottom = 24f;

/// <summary>The height of a separator line's space, in pixels.</summary>
private const float SeparatorHeight = 16f;

/// <summary>Pixels darker than this count as black.</summary>
private const byte BlackThreshold = 128;

/// <summary>The width of the logo box the logo fits in, in pixels.</summary>
private const float LogoBoxWidth = 192f;

/// <summary>The height of the logo box the logo fits in, in pixels.</summary>
private const float LogoBoxHeight = 80f;

/// <summary>The width of the stamp and signature boxes, in pixels.</summary>
private const float StampBoxWidth = 160f;

/// <summary>The height of the stamp and signature boxes, in pixels.</summary>
private const float StampBoxHeight = 48f;

    private enum Align { Left, Center, Right }
    private enum ImageSlot { Logo, Stamp, Signature }
    private enum RowKind { Text, Separator, Image }

    private readonly record struct Row(
        RowKind Kind,
        string Text,
        byte[]? ImagePng,
        float Size,
        Align Alignment,
        ImageSlot Slot);

    /// <summary>The fixed message thrown when an embedded receipt image cannot be decoded.</summary>
    private const string FixedImageMessage = "The receipt image is invalid.";

    /// <summary>Render the document as a monochrome PNG, the paper as the printer drew it.</summary>
    public static byte[] RenderPng(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var image = RenderMonochrome(document);
        return PngWriter.WriteMonochrome(image.Width, image.Height, image.Bits, image.RowBytes);
    }

internal static MonochromeImage RenderMonochrome(ReceiptDocument document)
{
    ArgumentNullException.ThrowIfNull(document);

    // The height is fixed from the rows before anything is drawn. The loop below must advance y by
    // exactly what ComputeHeight adds per row, or the lower rows fall off the bitmap.
    var rows = BuildLayout(document);
    var height = ComputeHeight(rows);

    // The font bytes are copied into native memory, so the typeface does not rely on the managed
    // array.
    using var fontData = SKData.CreateCopy(LoadReadexPro());
    using var typeface = SKTypeface.FromData(fontData)
        ?? throw new InvalidOperationException("The embedded Readex Pro font could not be loaded.");

    // Gray8 gives one byte per pixel, which the threshold pass below reads directly.
    using var bitmap = new SKBitmap(ImageWidth, height, SKColorType.Gray8, SKAlphaType.Opaque);
    using var canvas = new SKCanvas(bitmap);
    canvas.Clear(SKColors.White);

    // Antialiasing is off so strokes stay solid black rather than gray edges the threshold might
    // drop.
    using var paint = new SKPaint
    {
        Color = SKColors.Black,
        IsAntialias = false,
    };

    using var shaper = new SKShaper(typeface);

    float y = PaddingTop;
    foreach (var row in rows)
    {
        switch (row.Kind)
        {
            case RowKind.Text:
            {
                // Aliased edging with no hinting keeps glyph edges hard before the 1-bit
                // conversion.
                using var font = new SKFont(typeface, row.Size)
                {
                    Edging = SKFontEdging.Alias,
                    Hinting = SKFontHinting.None,
                };
                // HarfBuzz shaping joins the Arabic letters into their connected forms and
                // supplies each glyph's position.
                var runs = ShapeRuns(shaper, row.Text, font);
                var width = 0f;
                foreach (var run in runs)
                {
                    width += run.Width;
                }

                // Text wider than 384 gives a negative x for Right or Center alignment, so its
                // start is cut off.
                float x = AlignX(row.Alignment, width);
                // The baseline sits one font size below the row top. At y = 30 with size 18, the
                // baseline is 48 and the row advances ceil(18 × 1.35) = 25.
                float baseline = y + row.Size;
                // The runs stand in reading order, which in a right-to-left row runs from the
                // right edge leftwards.
                float right = x + width;
                foreach (var run in runs)
                {
                    right -= run.Width;
                    using var blob = BuildBlob(font, run);
                    canvas.DrawText(blob, right, baseline, paint);
                }
                y += LineHeight(row.Size);
                break;
            }
            case RowKind.Separator:
            {
                float lineY = y + 8;
                canvas.DrawLine(12, lineY, 372, lineY, paint);
                y += SeparatorHeight;
                break;
            }
            case RowKind.Image:
            {
                DrawImage(canvas, row, y);
                // The row advances by its box height, not the drawn height, so spacing is the same
                // whatever the image's shape.
                y += row.Size;
                break;
            }
        }
    }

    // Gray8 is 1 byte per pixel. Build a 1-bpp MSB row buffer: >= 128 → white bit 1.
    const int rowBytes = (ImageWidth + 7) / 8;
    // With a width of 384, each row is (384 + 7) / 8 = 48 bytes, with no padding bits.
    var bits = new byte[rowBytes * height];
    // Every bit starts at 1 (white); only dark pixels are cleared below.
    Array.Fill(bits, (byte)0xFF);

    var pixels = bitmap.GetPixelSpan();
    for (var py = 0; py < height; py++)
    {
        // The source offset uses the bitmap's own row stride, which may be wider than the image
        // width.
        var srcRow = py * bitmap.RowBytes;
        var dstRow = py * rowBytes;
        for (var x = 0; x < ImageWidth; x++)
        {
            // A value of exactly 128 stays white; only 0..127 become black.
            if (pixels[srcRow + x] < BlackThreshold)
            {
                // Bits are packed MSB first: x = 0 is mask 0x80 of byte 0, and x = 10 is mask 0x20
                // of byte 1.
                bits[dstRow + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
            }
        }
    }

    return new MonochromeImage(ImageWidth, height, bits, rowBytes);
}

    /// <summary>
    /// Rows are listed in printed order. Optional parts are skipped when null, and the phone is
    /// skipped when empty as well. Other empty strings still take a blank line.
    /// </summary>
    private static List<Row> BuildLayout(ReceiptDocument document)
    {
        var rows = new List<Row>();

        if (document.LogoPng is not null)
        {
            rows.Add(ImageRow(document.LogoPng, LogoBoxHeight, ImageSlot.Logo));
        }

        // Slot is read only for image rows.
        rows.Add(new Row(RowKind.Text, document.ShopName, null, 26, Align.Center, ImageSlot.Logo));
        if (!string.IsNullOrEmpty(document.ShopPhone))
        {
            rows.Add(new Row(RowKind.Text, document.ShopPhone, null, 18, Align.Center, ImageSlot.Logo));
        }

        rows.Add(SeparatorRow());
        rows.Add(new Row(RowKind.Text, document.DateText, null, 18, Align.Center, ImageSlot.Logo));
        rows.Add(new Row(RowKind.Text, $"\u0631\u0642\u0645 \u0627\u0644\u0641\u0627\u062a\u0648\u0631\u0629: {document.Number}", null, 18, Align.Center, ImageSlot.Logo));

        rows.Add(SeparatorRow());
        foreach (var line in document.Lines)
        {
            rows.Add(new Row(RowKind.Text, line.Name, null, 18, Align.Right, ImageSlot.Logo));
            // Each sale line takes two rows: the name, then quantity × unit price = amount.
            rows.Add(new Row(RowKind.Text, $"{line.QuantityText} \u00d7 {line.UnitPriceText} = {line.AmountText}", null, 18, Align.Right, ImageSlot.Logo));
        }

        rows.Add(SeparatorRow());
        rows.Add(new Row(RowKind.Text, "\u0627\u0644\u0625\u062c\u0645\u0627\u0644\u064a \u0627\u0644\u0641\u0631\u0639\u064a  " + document.SubtotalText, null, 18, Align.Right, ImageSlot.Logo));
        if (document.DiscountText is not null)
        {
            rows.Add(new Row(RowKind.Text, "\u0627\u0644\u062e\u0635\u0645  " + document.DiscountText, null, 18, Align.Right, ImageSlot.Logo));
        }

        rows.Add(new Row(RowKind.Text, "\u0627\u0644\u0625\u062c\u0645\u0627\u0644\u064a  " + document.TotalText, null, 20, Align.Right, ImageSlot.Logo));
        if (document.ReceivedText is not null)
        {
            rows.Add(new Row(RowKind.Text, "\u0627\u0644\u0645\u062f\u0641\u0648\u0639  " + document.ReceivedText, null, 18, Align.Right, ImageSlot.Logo));
        }

        if (document.ChangeText is not null)
        {
            rows.Add(new Row(RowKind.Text, "\u0627\u0644\u0628\u0627\u0642\u064a  " + document.ChangeText, null, 18, Align.Right, ImageSlot.Logo));
        }

        if (document.TransactionNumberText is not null)
        {
            rows.Add(new Row(RowKind.Text, "\u0627\u0644\u062f\u0641\u0639: \u0628\u0646\u0643\u0643 \u2014 \u0631\u0642\u0645 \u0627\u0644\u0639\u0645\u0644\u064a\u0629  " + document.TransactionNumberText, null, 20, Align.Right, ImageSlot.Logo));
        }

        if (document.TransferredText is not null)
        {
            rows.Add(new Row(RowKind.Text, "\u0627\u0644\u0645\u0628\u0644\u063a \u0627\u0644\u0645\u062d\u0648\u064e\u0651\u0644  " + document.TransferredText, null, 20, Align.Right, ImageSlot.Logo));
        }

        rows.Add(SeparatorRow());

        if (document.StampPng is not null)
        {
            rows.Add(ImageRow(document.StampPng, StampBoxHeight, ImageSlot.Stamp));
        }

        if (document.SignaturePng is not null)
        {
            rows.Add(ImageRow(document.SignaturePng, StampBoxHeight, ImageSlot.Signature));
        }

        if (document.Footer is not null)
        {
            rows.Add(new Row(RowKind.Text, document.Footer, null, 18, Align.Center, ImageSlot.Logo));
        }

        return rows;
    }

    /// <summary>A separator row.</summary>
    private static Row SeparatorRow()
        => new(RowKind.Separator, string.Empty, null, 0, Align.Left, ImageSlot.Logo);

    /// <summary>An image row. The alignment is irrelevant to a rendered image.</summary>
    private static Row ImageRow(byte[] imagePng, float boxHeight, ImageSlot slot)
        => new(RowKind.Image, string.Empty, imagePng, boxHeight, Align.Center, slot);

    /// <summary>The height of the image in pixels.</summary>
    private static int ComputeHeight(List<Row> rows)
    {
        // This must add per row what the render loop advances. Padding of 30 + 24 brackets the
        // rows, and an unknown kind throws.
        float height = PaddingTop;
        foreach (var row in rows)
        {
            height += row.Kind switch
            {
                RowKind.Text => LineHeight(row.Size),
                RowKind.Separator => SeparatorHeight,
                RowKind.Image => row.Size,
                _ => throw new InvalidOperationException("The receipt layout is invalid."),
            };
        }

        height += PaddingBottom;
        // Each line height is already whole, so the ceiling only guards against fractional sums.
        return (int)Math.Ceiling(height);
    }

    /// <summary>Draw an image row: fit it into its box, center it horizontally, and draw it.</summary>
    private static void DrawImage(SKCanvas canvas, Row row, float top)
    {
        // Logos fit a 192×80 box; stamps and signatures fit 160×48.
        var (boxW, boxH) = row.Slot == ImageSlot.Logo
            ? (LogoBoxWidth, LogoBoxHeight)
            : (StampBoxWidth, StampBoxHeight);

        // A decoder exception and a null result both end in the same fixed message.
        SKBitmap? decoded;
        try
        {
            decoded = SKBitmap.Decode(row.ImagePng!);
        }
        catch (ArgumentException)
        {
            throw new InvalidOperationException(FixedImageMessage);
        }

        if (decoded is null)
        {
            throw new InvalidOperationException(FixedImageMessage);
        }

        using (decoded)
        {
            // The scale keeps the aspect ratio and may enlarge small images. For example, a
            // 400×200 logo gives min(0.48, 0.4) = 0.4, so it is drawn at 160×80.
            var scale = Math.Min(boxW / decoded.Width, boxH / decoded.Height);
            // Rounding is clamped to at least 1 px, so a very thin image keeps a visible size.
            var drawWidth = Math.Max(1, (int)Math.Round(decoded.Width * scale));
            var drawHeight = Math.Max(1, (int)Math.Round(decoded.Height * scale));

            // Nearest sampling copies source pixels without blending new gray values between them.
            using var resized = decoded.Resize(
                new SKImageInfo(drawWidth, drawHeight, decoded.ColorType, decoded.AlphaType),
                new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));

            if (resized is null)
            {
                throw new InvalidOperationException(FixedImageMessage);
            }

            // The image is centered horizontally: a 160 px width gives x = (384 − 160) / 2 = 112.
            // It is drawn at the row top, not centered vertically.
            var drawX = (float)Math.Round((ImageWidth - drawWidth) / 2f);
            canvas.DrawBitmap(resized, drawX, top, null);
        }
    }

    /// <summary>The height of a text line in pixels.</summary>
    private static float LineHeight(float fontSize) => (float)Math.Ceiling(fontSize * 1.35f);

    /// <summary>The X position of a line of the given alignment and width.</summary>
    private static float AlignX(Align alignment, float width) => alignment switch
    {
        Align.Center => (float)Math.Round((ImageWidth - width) / 2f),
        Align.Right => (float)Math.Round(ImageWidth - width),
        _ => 0f,
    };

    /// <summary>
    /// Shapes a row as runs in reading order. In a row with Arabic letters each run of digits and
    /// Latin letters is shaped on its own, left to right, so "35,000" is not drawn reversed.
    /// </summary>
    internal static List<SKShaper.Result> ShapeRuns(SKShaper shaper, string text, SKFont font)
    {
        if (!ArabicLetter.IsMatch(text))
        {
            return [shaper.Shape(text, font)];
        }

        var runs = new List<SKShaper.Result>();
        foreach (var part in LeftToRightRun.Split(text))
        {
            if (part.Length > 0)
            {
                runs.Add(shaper.Shape(part, font));
            }
        }

        return runs;
    }

    private static readonly Regex ArabicLetter = new(@"\p{IsArabic}");

    // The capture keeps the left-to-right runs in the split's result, between the Arabic parts.
    private static readonly Regex LeftToRightRun = new(@"([0-9A-Za-z](?:[0-9A-Za-z.,:/+\- ]*[0-9A-Za-z])?)");

    /// <summary>Build a text blob from its shaped glyphs and positions.</summary>
    private static SKTextBlob BuildBlob(SKFont font, SKShaper.Result shaped)
    {
        // After shaping, Codepoints holds HarfBuzz glyph ids, which are narrowed to Skia's 16-bit
        // glyph type.
        var glyphs = new ushort[shaped.Codepoints.Length];
        for (var i = 0; i < glyphs.Length; i++)
        {
            glyphs[i] = (ushort)shaped.Codepoints[i];
        }

        using var builder = new SKTextBlobBuilder();
        // A single positioned run carries all glyphs; the shaper's points are offsets from the
        // origin given to DrawText.
        var run = builder.AllocatePositionedRun(font, glyphs.Length);
        run.SetGlyphs(glyphs);
        run.SetPositions(shaped.Points);
        return builder.Build();
    }

    /// <summary>The embedded Readex Pro font's bytes.</summary>
    private static byte[] LoadReadexPro()
    {
        var assembly = typeof(ReceiptImageRenderer).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // The match is on the name's suffix because manifest names carry a namespace and
            // folder prefix. The first match wins.
            if (name.EndsWith("ReadexPro[HEXP,wght].ttf", StringComparison.Ordinal))
            {
                using var stream = assembly.GetManifestResourceStream(name);
                if (stream is null)
                {
                    // A null stream leads to the same missing-resource error below.
                    break;
                }

                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        throw new InvalidOperationException("The embedded Readex Pro font resource is missing.");
    }
}
