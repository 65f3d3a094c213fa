using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;
using Brimelor.Devices;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IPrintingService"/> over the open database and the printers the
/// workstation has configured: loads the registry, finds the printer the caller
/// named, renders the invoice's receipt, and writes it.
///
/// On Windows the printers installed in the OS are listed too, next to the
/// configured ones (see <see cref="IWindowsNativePrint"/>).
/// </summary>
public sealed class LocalPrintingService : IPrintingService
{
    private readonly DatabaseGate _gate;
    private readonly IStoreSettingsService _settings;
    private readonly IPrinterSender _sender;
    private readonly IWindowsNativePrint? _windows;

    public LocalPrintingService(
        DatabaseGate gate,
        IStoreSettingsService settings,
        IPrinterSender? sender = null,
        IWindowsNativePrint? windows = null)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Without injected collaborators, the real sender and the OS printer listing are used.
        _sender = sender ?? new PrinterSender();
        _windows = windows ?? new WindowsNativePrint();
    }

    public Task<IReadOnlyList<PrinterInfo>> ListPrintersAsync()
    {
        var definitions = PrinterRegistry.Load(PrinterRegistry.DefaultPath());
        var printers = new List<PrinterInfo>(definitions.Count);
        foreach (var definition in definitions)
            printers.Add(new PrinterInfo(definition.Name, definition.Kind, definition.Target));

        // Installed printers the registry does not already name are offered as well.
        if (OperatingSystem.IsWindows() && _windows is not null)
        {
            // The installed list is extra. If the OS cannot provide it, the configured printers
            // are still returned.
            try
            {
                // The comparison is ordinal, so a name that differs only in case is listed twice.
                // A configured printer keeps its configured kind and target.
                foreach (var name in _windows.ListInstalledPrinters())
                    if (printers.All(p => !string.Equals(p.Name, name, StringComparison.Ordinal)))
                        printers.Add(new PrinterInfo(name, PrinterKind.Windows, name));
            }
            catch (PlatformNotSupportedException) { }
            catch (IOException) { }
        }

        return Task.FromResult<IReadOnlyList<PrinterInfo>>(printers);
    }

    public async Task PrintReceiptAsync(long invoiceId, string printerName)
    {
        ArgumentException.ThrowIfNullOrEmpty(printerName);

        // Registry file I/O must not block the UI.
        var definitions = await Task.Run(
            () => PrinterRegistry.Load(PrinterRegistry.DefaultPath()));

        // Names match ordinally, and the first definition with that name wins.
        var definition = definitions.FirstOrDefault(
            d => string.Equals(d.Name, printerName, StringComparison.Ordinal))
            ?? throw new IOException("The named printer is not configured.");

        // Every number the receipt carries is drawn from the data at print time.
        var document = await BuildDocumentAsync(invoiceId);
        // The whole receipt is rendered before anything is sent, so a missing invoice or a failed
        // lookup sends nothing.
        var bytes = PrinterRegistry.ReceiptPrinter(definition).Build(document);

        _sender.Send(definition, bytes);
    }

    private async Task<ReceiptDocument> BuildDocumentAsync(long invoiceId)
    {
        var (invoice, names) = await _gate.RunAsync(db =>
        {
            // The invoice and its item names are read in one gate run, so they come from the same
            // database state.
            var loaded = db.Invoices.Find(invoiceId)
                         ?? throw new InvalidOperationException("The invoice no longer exists.");

            // Current item names, so a receipt printed long after the sale still
            // shows what was sold (the lines carry their own unit price).
            var names = new Dictionary<long, string>();
            foreach (var line in loaded.Lines)
                if (!names.ContainsKey(line.ItemId))
                {
                    // Each distinct item is looked up once. An item no longer in the catalogue
                    // prints with an empty name.
                    var item = db.Catalog.Find(line.ItemId);
                    names[line.ItemId] = item?.Name ?? string.Empty;
                }

            return (loaded, names);
        });

        // Settings may be null when none were saved: the receipt then carries the program's title
        // as its header and no phone, since a receipt needs a shop name.
        var settings = await _settings.GetAsync();

        var lines = new List<ReceiptLine>(invoice.Lines.Count);
        foreach (var l in invoice.Lines)
            lines.Add(new ReceiptLine(
                names.TryGetValue(l.ItemId, out var name) ? name : string.Empty,
                l.Quantity.ToString(),
                Money.FormatPounds(l.UnitPrice),
                Money.FormatPounds(l.Amount)));

        // Times are stored in UTC and printed at Khartoum's offset. With a two-hour offset, 22:30
        // UTC prints as 00:30 the next day.
        var wallClock = invoice.CreatedAtUtc.ToOffset(BusinessCalendar.KhartoumOffset);
        var dateTime = wallClock.ToString("yyyy-MM-dd HH:mm");

        // A zero discount is passed as null so the receipt omits that line. A bank transfer with
        // no recorded amount shows the invoice total.
        return new ReceiptDocument(
            settings?.ShopName ?? Strings.AppTitle,
            settings?.ShopPhone ?? string.Empty,
            lines,
            invoice.Number,
            dateTime,
            Money.FormatPounds(invoice.Subtotal),
            invoice.Discount == 0 ? null : Money.FormatPounds(invoice.Discount),
            Money.FormatPounds(invoice.TotalAmount),
            null,
            null,
            settings?.Footer,
            settings?.LogoPng,
            settings?.StampPng,
            settings?.SignaturePng,
            invoice.BankTransfer?.TransactionNumber,
            invoice.BankTransfer is { } bt
                ? Money.FormatPounds(bt.TransferredAmount ?? invoice.TotalAmount)
                : null);
    }
}
