namespace Brimelor.Core;

/// <summary>
/// Normalizes the raw string a scanner puts on the wire into the form lookups compare against.
/// </summary>
/// <remarks>
/// The scan contract: the scanner sends its raw code plus CR LF and the client strips them before
/// the barcode is used. CR and LF are trimmed first, then surrounding whitespace, and then the
/// barcode rule is applied. Digit content and the EAN-13 check are deliberately not checked here.
/// An empty result is rejected downstream, at the lookup.
/// </remarks>
public static class BarcodeScan
{
    /// <summary>Strips CR LF and surrounding whitespace, then applies the barcode normalization.</summary>
    public static string Normalize(string scannerInput)
    {
        ArgumentNullException.ThrowIfNull(scannerInput);
        return CatalogRules.NormalizeBarcode(scannerInput.Trim('\r', '\n').Trim());
    }
}
