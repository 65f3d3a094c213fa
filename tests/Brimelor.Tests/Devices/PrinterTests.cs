/*
 * Drives each receipt and label printer kind through building and sending: preview PNG, console
 * text, ESC/POS raster bytes, the Windows page PNG, TSPL and ZPL labels, the printer registry
 * file, and how digits are shaped inside Arabic text. Print goes through PrinterRegistry to pick
 * the builder for a definition and then PrinterSender to deliver the bytes.
 */
using System.Text;
using Brimelor.Core;
using Brimelor.Devices;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Brimelor.Tests.Devices;

public class PrinterTests
{
    /// <summary>
    /// One fixed receipt with a single line, shared by every receipt test.
    /// </summary>
    private static ReceiptDocument Receipt() => new("متجر النيل", "", [new ReceiptLine("غلاية", "2", "35,000", "70,000")],
        42, "2026-12-15 10:00", "70,000", null, "70,000", null, null, null);

    private static void Print(PrinterDefinition printer) =>
        new PrinterSender().Send(printer, PrinterRegistry.ReceiptPrinter(printer).Build(Receipt()));

    [Fact]
    public void Preview_printer_writes_the_receipt_png()
    {
        var path = Path.Combine(Path.GetTempPath(), $"receipt-{Guid.NewGuid():N}.png");
        Print(new PrinterDefinition("preview", PrinterKind.Preview, path, 48, 50, 30));
        using var image = SKBitmap.Decode(path);
        Assert.Equal(ReceiptImageRenderer.ImageWidth, image.Width);
        File.Delete(path);
    }

    [Fact]
    public void Console_printer_writes_the_receipt_text()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console output is captured and restored in finally, so a failing send cannot leave other
        // tests writing to the buffer.
        Console.SetOut(output);
        try
        {
            Print(new PrinterDefinition("console", PrinterKind.Console, "stdout", 48, 50, 30));
        }
        finally
        {
            Console.SetOut(previous);
        }

        var text = output.ToString();
        // Text lines end in CRLF, and columns are separated by two spaces.
        Assert.StartsWith("متجر النيل\r\n", text);
        Assert.Contains("غلاية  2  35,000  70,000\r\n", text);
        Assert.Contains("الإجمالي  70,000\r\n", text);
    }

    [Fact]
    public void EscPos_bytes_are_one_inverted_raster_and_the_send_fails_without_an_adapter()
    {
        var printer = new PrinterDefinition("bt", PrinterKind.EscPos, "00:11:22:33:44:55", 48, 50, 30);
        var bytes = PrinterRegistry.ReceiptPrinter(printer).Build(Receipt());
        // Six fixed header bytes, the fifth of which is 48, the row width in bytes; bytes 6 and 7
        // hold the height low byte first, so a height of 300 gives 8 + 48 × 300 = 14,408 bytes.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0, 48, 0 }, bytes[..6]);
        var height = bytes[6] | (bytes[7] << 8);
        Assert.Equal(8 + (48 * height), bytes.Length);
        Assert.Equal(0, bytes[8]); // the blank top padding prints no dot
        Assert.Contains(bytes[8..], b => b != 0);
        // The target is a device address, so sending fails with IOException where no adapter is
        // present.
        Assert.Throws<IOException>(() => new PrinterSender().Send(printer, bytes));
    }

    [Fact]
    public void Windows_page_survives_its_png_round_trip()
    {
        var png = new WindowsReceiptPrinter(WindowsPageLayout.ReceiptTop).Build(Receipt());
        var page = RgbPng.Decode(png);
        Assert.Equal(WindowsReceiptPrinter.BuildDpi, page.Dpi);
        // Decoding must give back exactly the pixels built directly at BuildDpi.
        Assert.Equal(WindowsPageBuilder.Build(Receipt(), WindowsPageLayout.ReceiptTop, WindowsReceiptPrinter.BuildDpi).Pixels, page.Pixels);
        // Flipping one bit near the end of the file makes Decode reject it.
        png[^5] ^= 1;
        Assert.Throws<InvalidDataException>(() => RgbPng.Decode(png));
    }

    [Fact]
    public void Label_printers_build_tspl_and_zpl()
    {
        var label = new LabelDocument("Nile", "Kettle", "35,000", "6221234567890", 2);
        var tspl = Encoding.UTF8.GetString(new TsplLabelPrinter(50, 30).Build(label));
        Assert.Contains("BARCODE 24,32,\"EAN13\",64,0,0,2,2,\"6221234567890\"\n", tspl);
        Assert.EndsWith("PRINT 1,2\n", tspl);
        var zpl = Encoding.UTF8.GetString(new ZplLabelPrinter(400, 240).Build(label));
        Assert.StartsWith("^XA\n^CI28\n", zpl);
        Assert.Contains("^BE^FD6221234567890^FS", zpl);
    }

    [Fact]
    public void Registry_reads_the_printers_file_and_lists_none_without_it()
    {
        var path = Path.Combine(Path.GetTempPath(), $"printers-{Guid.NewGuid():N}.json");
        // A missing file lists no printers rather than throwing.
        Assert.Empty(PrinterRegistry.Load(path));
        File.WriteAllText(path, """[{"name":" Till ","kind":"Console","target":"stdout","charsPerLine":48,"labelWidthMm":50,"labelHeightMm":30}]""");
        var printer = Assert.Single(PrinterRegistry.Load(path));
        // Printer names are trimmed on load.
        Assert.Equal(("Till", PrinterKind.Console), (printer.Name, printer.Kind));
        File.WriteAllText(path, """[{"name":"Till","kind":"Tspl","target":"x","charsPerLine":48,"labelWidthMm":50,"labelHeightMm":30}]""");
        // This Tspl entry is refused as a whole, so a bad entry fails the load.
        Assert.Throws<InvalidDataException>(() => PrinterRegistry.Load(path));
        File.Delete(path);
    }

    [Fact]
    public void Digits_in_an_arabic_row_are_shaped_left_to_right()
    {
        // Uses the font embedded in the Devices assembly, the one ReceiptImageRenderer draws with.
        using var stream = typeof(ReceiptImageRenderer).Assembly.GetManifestResourceStream("Brimelor.Devices.Fonts.ReadexPro[HEXP,wght].ttf")!;
        using var typeface = SKTypeface.FromStream(stream);
        using var shaper = new SKShaper(typeface);
        using var font = new SKFont(typeface, 18);
        // The mixed row splits into two runs, the second holding the digits.
        var runs = ReceiptImageRenderer.ShapeRuns(shaper, "رقم الفاتورة: 42", font);
        Assert.Equal(2, runs.Count);
        var digits = runs[1];
        Assert.Equal(font.GetGlyphs("42"), digits.Codepoints.Select(c => (ushort)c).ToArray());
        // Glyphs match the font's own glyphs for the digits, and the first digit sits left of the
        // second, so digits run left to right inside right-to-left text.
        Assert.True(digits.Points[0].X < digits.Points[1].X);
    }
}
