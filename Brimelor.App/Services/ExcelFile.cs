using ClosedXML.Excel;
using Brimelor.Core;

namespace Brimelor.App.Services;

/// <summary>One refused row as the error file lists it, with the sentence that says why.</summary>
public sealed record ExcelErrorExportRow(int RowNumber, string ItemName, string DeviceName, string Barcode,
    string SalePriceText, string CostText, string CurrencyText, string QuantityText, string ErrorText);

/// <summary>
/// The stock sheet as an xlsx workbook: one sheet whose first row holds the column headers (item,
/// device, barcode, sale price, cost, currency, quantity) and each further row one line.
/// </summary>
public static class ExcelFile
{
    private static readonly string[] Headers =
    [
        Strings.ExcelColumnItem, Strings.ExcelColumnDevice, Strings.LabelBarcode, Strings.ExcelColumnSalePrice,
        Strings.ExcelColumnCost, Strings.ExcelColumnCurrency, Strings.ExcelColumnQuantity,
    ];

    /// <summary>The lines of the first sheet; empty cells read as empty strings.</summary>
    /// <exception cref="InvalidDataException">Not an xlsx workbook, or its headers are not the template's.</exception>
    public static IReadOnlyList<ExcelRawRow> Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(stream);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            throw new InvalidDataException("The file is not an xlsx workbook.", exception);
        }

        using (workbook)
        {
            var sheet = workbook.Worksheets.First();
            for (var column = 1; column <= Headers.Length; column++)
            {
                if (sheet.Cell(1, column).GetFormattedString().Trim() != Headers[column - 1])
                {
                    throw new InvalidDataException("The sheet's headers are not the template's.");
                }
            }

            var rows = new List<ExcelRawRow>();
            var last = sheet.LastRowUsed()?.RowNumber() ?? 1;
            for (var row = 2; row <= last; row++)
            {
                var cells = Enumerable.Range(1, Headers.Length)
                    .Select(column => sheet.Cell(row, column).GetFormattedString())
                    .ToArray();
                if (cells.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                rows.Add(new ExcelRawRow(row, cells[0], cells[1], cells[2], cells[3], cells[4], cells[5], cells[6]));
            }

            return rows;
        }
    }

    /// <summary>The template: the headers, then one line per given item with an empty quantity.</summary>
    public static byte[] WriteTemplate(IReadOnlyList<ExcelTemplateRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return Write(Headers, rows.Select(row => new[]
        {
            row.Name, string.Empty, row.Barcode ?? string.Empty, Money.FormatPounds(row.SalePricePiasters),
            row.Currency == PurchaseCurrency.Dirham
                ? row.UnitCostFils is { } fils ? Money.FormatDirhams(fils) : string.Empty
                : row.UnitCostPiasters is { } piasters ? Money.FormatPounds(piasters) : string.Empty,
            row.Currency == PurchaseCurrency.Dirham ? Strings.PurchaseDirham : Strings.PurchasePound,
            string.Empty,
        }));
    }

    /// <summary>The refused rows in the template's columns, then why each was refused.</summary>
    public static byte[] WriteErrors(IReadOnlyList<ExcelErrorExportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        return Write([.. Headers, Strings.ExcelColumnStatus], rows.Select(row => new[]
        {
            row.ItemName, row.DeviceName, row.Barcode, row.SalePriceText, row.CostText, row.CurrencyText,
            row.QuantityText, row.ErrorText,
        }));
    }

    private static byte[] Write(string[] headers, IEnumerable<string[]> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(Strings.ExcelTitle);
        sheet.RightToLeft = true;
        var row = 1;
        foreach (var values in rows.Prepend(headers))
        {
            for (var column = 0; column < values.Length; column++)
            {
                // Text cells, so "0012" barcodes and "35,000" prices read back as written.
                sheet.Cell(row, column + 1).SetValue(values[column]);
            }

            row++;
        }

        using var output = new MemoryStream();
        workbook.SaveAs(output);
        return output.ToArray();
    }
}
