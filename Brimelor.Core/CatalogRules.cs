/*
 * Validates a catalog item request and rebuilds it with the trimmed name and the normalized
 * barcode. Fields are checked in the order name, barcode, sale price, margin, and the first one
 * that fails throws. ExcelCatalog reuses the barcode check to flag bad spreadsheet barcodes.
 */
namespace Brimelor.Core;

/// <summary>
/// Normalizes catalog fields. A blank barcode becomes NULL, so items without a barcode never share an empty one.
/// </summary>
public static class CatalogRules
{
    public const int MaxNameLength = 80;
    public const int MaxBarcodeLength = 64;
    public const int MinMarginPercent = -100;
    public const int MaxMarginPercent = 1000;

    public static string NormalizeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // The length is measured after trimming, so "   " fails as empty while 80 characters of
        // text with padding around them passes.
        if (trimmed.Length is 0 or > MaxNameLength)
        {
            throw new ArgumentException($"A name is 1 to {MaxNameLength} characters after trimming.", nameof(name));
        }

        return trimmed;
    }

    public static string? NormalizeBarcode(string? barcode)
    {
        if (barcode is null)
        {
            return null;
        }

        // Trimming comes first, so a barcode of only spaces returns null instead of failing the
        // character check.
        var trimmed = barcode.Trim();
        if (trimmed.Length is 0)
        {
            return null;
        }

        if (trimmed.Length > MaxBarcodeLength)
        {
            throw new ArgumentException($"A barcode is at most {MaxBarcodeLength} characters.", nameof(barcode));
        }

        // An inner space or a digit outside ASCII '0'..'9', such as an Arabic-Indic numeral,
        // throws here.
        foreach (var character in trimmed)
        {
            if (!IsBarcodeCharacter(character))
            {
                throw new ArgumentException(
                    "A barcode has only ASCII digits, letters, '.', '_' and '-'.",
                    nameof(barcode));
            }
        }

        return trimmed;
    }

    public static CatalogItemRequest Normalize(CatalogItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var name = NormalizeName(request.Name);
        var barcode = NormalizeBarcode(request.Barcode);
        // A zero sale price passes; only a negative one throws.
        if (request.SalePrice < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), request.SalePrice, "The sale price must not be negative.");
        }

        // Both ends are inclusive: -100 and 1000 pass, while -101 and 1001 throw.
        if (request.MarginPercent is < MinMarginPercent or > MaxMarginPercent)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                request.MarginPercent,
                "The margin percent is outside -100..1000.");
        }

        // The sale price and the margin pass through unchanged; only the name and the barcode are
        // rewritten.
        return new CatalogItemRequest(name, barcode, request.SalePrice, request.MarginPercent);
    }

    /// <summary>The ASCII characters a barcode may hold: digits, letters and '-', '_', '.'.</summary>
    private static bool IsBarcodeCharacter(char c) =>
        c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' || c is '-' or '.' or '_';
}
