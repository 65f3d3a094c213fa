/*
 * Posts a sale and writes a printer list to the registry's default path. It then prints the
 * receipt to a printer that writes an image file and to one that writes to standard output. The
 * registry file is deleted before and after the test, so the printer list starts empty and other
 * tests do not see these printers.
 */
using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Devices;
using SkiaSharp;

namespace Brimelor.Tests.App;

public class PrintingServiceTests
{
    [Fact]
    public async Task Posted_invoice_prints_to_the_configured_preview_and_console_printers()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        // One line of two items at 35_000 each, which the console receipt shows as 350 a piece and
        // 700 in total.
        var invoice = await services.Sales().PostAsync([new SaleLineRequest(item.ItemId, 2, 35_000)], 0);

        // test.runsettings points the data folder at a folder of the tests' own.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!);
        Directory.CreateDirectory(Path.GetDirectoryName(PrinterRegistry.DefaultPath())!);
        // Deleted so that the empty list at the next check does not depend on earlier runs.
        File.Delete(PrinterRegistry.DefaultPath());
        try
        {
            var printing = new LocalPrintingService(services.Gate, services.Settings());
            Assert.Empty(await printing.ListPrintersAsync());

            var png = Path.Combine(services.Shop.Folder, "receipt.png");
            // The $$ raw string keeps the JSON braces literal and fills in only {{png}}.
            File.WriteAllText(PrinterRegistry.DefaultPath(), $$"""
                [{"name":"Preview","kind":"Preview","target":"{{png}}","charsPerLine":48,"labelWidthMm":50,"labelHeightMm":30},
                 {"name":"Till","kind":"Console","target":"stdout","charsPerLine":48,"labelWidthMm":50,"labelHeightMm":30}]
                """);
            Assert.Equal(["Preview", "Till"], (await printing.ListPrintersAsync()).Select(p => p.Name));

            await printing.PrintReceiptAsync(invoice.Id, "Preview");
            using (var image = SKBitmap.Decode(png))
                Assert.Equal(ReceiptImageRenderer.ImageWidth, image.Width);

            // Settings are changed after the preview print, and the console receipt must show them
            // in its first lines.
            await services.Settings().UpdateAsync(new StoreSettings("Nile Shop", "0912", null));
            var output = new StringWriter();
            var console = Console.Out;
            // Standard output is captured for the console printer and restored in finally, even if
            // printing throws.
            Console.SetOut(output);
            try
            {
                await printing.PrintReceiptAsync(invoice.Id, "Till");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.StartsWith("Nile Shop\r\n0912\r\n", output.ToString());
            Assert.Contains("Kettle  2  350  700\r\n", output.ToString());
            // A printer name missing from the registry fails with IOException.
            await Assert.ThrowsAsync<IOException>(() => printing.PrintReceiptAsync(invoice.Id, "Missing"));
        }
        finally
        {
            File.Delete(PrinterRegistry.DefaultPath());
        }
    }
}
