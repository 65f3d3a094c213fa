using System;
using System.Linq;
using Brimelor.Core;
using System.Text;

namespace Brimelor.Devices;

/// <summary>A TSPL renderer for label printers, selecting Code 128 barcode output unless the
/// value is exactly 13 ASCII digits for EAN-13 output.</summary>
public sealed class TsplLabelPrinter : ILabelPrinter
{
    private readonly int _widthMm;
    private readonly int _heightMm;

    /// <summary>A TSPL printer for one label size.</summary>
    /// <param name="widthMm">Label width in millimeters, within 10..200.</param>
    /// <param name="heightMm">Label height in millimeters, within 10..200.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">
    /// <paramref name="widthMm"/> or <paramref name="heightMm"/> is outside 10..200.
    /// </exception>
    public TsplLabelPrinter(int widthMm, int heightMm)
    {
        const int minimumMm = 10;
        const int maximumMm = 200;
        // Both sides must be within 10..200 mm; either bound is allowed.
        if (widthMm is < minimumMm or > maximumMm)
        {
            throw new ArgumentOutOfRangeException(
                nameof(widthMm),
                widthMm,
                $"widthMm must be within {minimumMm}..{maximumMm}.");
        }

        if (heightMm is < minimumMm or > maximumMm)
        {
            throw new ArgumentOutOfRangeException(
                nameof(heightMm),
                heightMm,
                $"heightMm must be within {minimumMm}..{maximumMm}.");
        }

        _widthMm = widthMm;
        _heightMm = heightMm;
    }

    /// <inheritdoc />
    public byte[] Build(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var script = new StringBuilder();
        // Each TSPL command ends with a newline.
        script.Append($"SIZE {_widthMm} mm,{_heightMm} mm\n");
        // The barcode uses EAN-13 only for exactly 13 ASCII digits; any other value is printed as
        // Code 128.
        script.Append(
            $"BARCODE 24,32,\"{BarcodeCode(document.Barcode)}\",64,0,0,2,2,\"{QuotedText(document.Barcode)}\"\n");
        // The name and price pass through QuotedText, so a null value prints as an empty string.
        script.Append($"TEXT 24,120,\"0\",0,2,2,\"{QuotedText(document.ItemName)}\"\n");
        script.Append($"TEXT 24,164,\"0\",0,3,2,\"{QuotedText(document.PriceText)}\"\n");
        script.Append($"PRINT 1,{document.Copies}\n");

        // The script is UTF-8 encoded, so Arabic names and prices reach the printer as multibyte
        // sequences.
        return Encoding.UTF8.GetBytes(script.ToString());
    }

    private static string BarcodeCode(string barcode)
        => IsThirteenDigits(barcode) ? "EAN13" : "128";

    /// <summary>
    /// Only '0'..'9' count as digits, so Arabic-Indic digits fall back to Code 128.
    /// </summary>
    private static bool IsThirteenDigits(string text)
        => text.Length == 13 && text.All(static c => c is >= '0' and <= '9');

    /// <summary>Text made safe inside a quoted TSPL string: quotes escaped, line breaks made spaces.</summary>
    private static string QuotedText(string? text)
        => text is null
            ? string.Empty
            : text.Replace("\"", "\\[\"]").Replace("\r", " ").Replace("\n", " ");
}
