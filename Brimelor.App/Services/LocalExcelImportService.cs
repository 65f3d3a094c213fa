/*
 * Moves catalog data between Excel workbooks and the local store. AnalyzeAsync parses the workbook
 * bytes and classifies each row against the non-archived catalog and today's dirham rate. The
 * caller then passes the classified rows back to ImportAsync, which turns every non-error row into
 * an import line, or to ExportErrorsAsync, which writes the failed rows to a workbook.
 * ExportTemplateAsync writes a blank template or one prefilled with current items and their last
 * costs. Every method checks ManageCatalog first, and gate and session come from host state when
 * built on it.
 */
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IExcelImportService"/> over the local single-file store.
/// </summary>
public sealed class LocalExcelImportService : IExcelImportService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly TimeProvider _clock;
    private readonly LocalHostState? _state;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    /// <param name="clock">The time source, so "today" is the business day.</param>
    public LocalExcelImportService(DatabaseGate gate, UserSession session, TimeProvider clock)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    internal LocalExcelImportService(LocalHostState state, TimeProvider clock)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    private DatabaseGate Gate => _state?.Gate ?? _gate;

    private UserSession Session => _state?.Session ?? _session;

    /// <inheritdoc/>
    public async Task<ExcelImportFile> AnalyzeAsync(byte[] content, string fileName)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(fileName);
        // The workbook is parsed outside the gate, so parsing or a parse failure does not hold up
        // other database calls; only the catalog and rate reads take a turn.
        var raw = ExcelFile.Read(new MemoryStream(content));
        return await Gate.RunAsync(db =>
        {
            var catalog = db.Catalog.List(false);
            var rate = db.DirhamRates.Today();
            // A missing rate for today reaches the classifier as null rather than failing here.
            var analysed = ExcelCatalog.Classify(catalog, rate?.PiastersPerDirham, raw);
            return analysed with { FileName = fileName };
        });
    }

    /// <inheritdoc/>
    public async Task ExportTemplateAsync(string path, bool fillCurrentItems)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        ArgumentNullException.ThrowIfNull(path);

        IReadOnlyList<ExcelTemplateRow> rows;
        if (fillCurrentItems)
        {
            rows = await Gate.RunAsync(db =>
            {
                var catalog = db.Catalog.List(false);
                // ToDictionary needs one last purchase per item id; a repeated id would throw
                // ArgumentException.
                var lastCosts = db.Purchases.LastForEachItem(Session).ToDictionary(x => x.ItemId);
                return (IReadOnlyList<ExcelTemplateRow>)catalog.Select(i =>
                {
                    // Items never purchased find no entry, so their row takes the Pound currency
                    // and null costs.
                    lastCosts.TryGetValue(i.ItemId, out var cost);
                    return new ExcelTemplateRow(
                        i.Name,
                        i.Barcode,
                        i.SalePrice,
                        cost?.Currency ?? PurchaseCurrency.Pound,
                        cost?.UnitCostFils,
                        cost?.UnitCostPiasters);
                }).ToList();
            });
        }
        else
        {
            rows = Array.Empty<ExcelTemplateRow>();
        }

        // The file is written after the gate turn ends, so file I/O never holds the database.
        await File.WriteAllBytesAsync(path, ExcelFile.WriteTemplate(rows));
    }

    /// <inheritdoc/>
    public async Task ExportErrorsAsync(string path, IReadOnlyList<ExcelImportRow> rows)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(rows);

        // Only Error rows are exported. Missing cell texts become empty strings, and a row without
        // an error code is described as WrongHeaders.
        var errors = rows
            .Where(r => r.Status == ExcelRowStatus.Error)
            .Select(r => new ExcelErrorExportRow(
                r.RowNumber,
                r.ItemName ?? string.Empty,
                r.DeviceName ?? string.Empty,
                r.Barcode ?? string.Empty,
                r.SalePriceText ?? string.Empty,
                r.CostText ?? string.Empty,
                r.CurrencyText ?? string.Empty,
                r.QuantityText ?? string.Empty,
                Strings.ExcelError(r.ErrorCode ?? ExcelErrorCode.WrongHeaders)))
            .ToList();

        await File.WriteAllBytesAsync(path, ExcelFile.WriteErrors(errors));
    }

    /// <inheritdoc/>
    public Task<ExcelImportResult> ImportAsync(string fileName, IReadOnlyList<ExcelImportRow> rows)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(rows);

        var lines = new List<ExcelImportLine>();
        foreach (var row in rows)
        {
            // Error rows are dropped silently, so the caller can pass the full analysed set.
            if (row.Status == ExcelRowStatus.Error)
            {
                continue;
            }

            var quantity = row.Quantity;
            // New rows carry a catalog request and no item id; every other non-error status
            // carries the matched item id and no request.
            if (row.Status == ExcelRowStatus.New)
            {
                // The name the classification matched and checked for duplicates.
                var name = ExcelCatalog.FullName(row.ItemName, row.DeviceName);
                lines.Add(new ExcelImportLine(
                    null,
                    new CatalogItemRequest(name, row.Barcode, row.SalePricePiasters, 0),
                    quantity,
                    row.Currency,
                    row.UnitCostFils ?? 0,
                    row.UnitCostPiasters ?? 0));
            }
            else
            {
                // In both branches an absent fils or piasters cost becomes 0.
                lines.Add(new ExcelImportLine(
                    row.MatchItemId,
                    null,
                    quantity,
                    row.Currency,
                    row.UnitCostFils ?? 0,
                    row.UnitCostPiasters ?? 0));
            }
        }

        // The trail names the file and today, not the items.
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow()).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // BuildNote gets a day formatted with the invariant culture, a ten-character yyyy-MM-dd
        // stamp whatever the machine's locale.
        var note = BuildNote(fileName, day);

        return Gate.RunAsync(db => db.ExcelImport.Import(Session, lines, note));
    }

    /// <inheritdoc/>
    public Task<long?> TodayRateAsync()
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        // Null when no rate has been recorded for today.
        return Gate.RunAsync(db => db.DirhamRates.Today()?.PiastersPerDirham);
    }

    /// <summary>
    /// Truncates the file name rather than the short day stamp that locates the batch.
    /// </summary>
    /// <remarks>
    /// The fixed "فاتورة إكسل: " prefix and the day stay whole, so the note never
    /// exceeds 200 characters.
    /// </remarks>
    private static string BuildNote(string fileName, string day)
    {
        var suffix = " " + day;
        // With a 13-character prefix and an 11-character suffix the budget is 176. A 300-character
        // file name keeps its first 176 characters, and the note comes to exactly 200.
        var budget = 200 - "فاتورة إكسل: ".Length - suffix.Length;
        var name = budget <= 0
            ? string.Empty
            : fileName.Length <= budget ? fileName : fileName[..budget];
        return "فاتورة إكسل: " + name + suffix;
    }
}
