using System.Text;
using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Printer handler that builds a ZPL label artifact for a Zebra printer. The barcode command is
/// selected from the document's content (EAN-13 for thirteen-digit payloads, Code 128 otherwise).
/// The label is encoded as UTF-8.
/// </summary>
public sealed class ZplLabelPrinter : ILabelPrinter
{
    private const int MinDots = 80;
    private const int MaxDots = 1600;

    private readonly int _widthDots;
    private readonly int _heightDots;

    public ZplLabelPrinter(int widthDots, int heightDots)
    {
        if (widthDots is < MinDots or > MaxDots)
        {
            throw new ArgumentOutOfRangeException(
                nameof(widthDots),
                widthDots,
                $"widthDots must be within {MinDots}..{MaxDots}.");
        }

        if (heightDots is < MinDots or > MaxDots)
        {
            throw new ArgumentOutOfRangeException(
                nameof(heightDots),
                heightDots,
                $"heightDots must be within {MinDots}..{MaxDots}.");
        }

        _widthDots = widthDots;
        _heightDots = heightDots;
    }

    public byte[] Build(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only exactly thirteen ASCII digits select EAN-13. Any other payload, including digits
        // from other scripts, uses Code 128.
        var format = IsThirteenDigits(document.Barcode) ? "^BE" : "^BC";

        var builder = new StringBuilder();
        builder.Append("^XA\n");
        // ^CI28 tells the printer the field data is UTF-8, which is how the bytes are encoded below.
        builder.Append("^CI28\n");
        // Module width 3, ratio 3, bar height 80 dots. The barcode at y=10 ends near y=90, above
        // the name at y=120 and the price at y=164.
        builder.Append("^BY3,3,80\n");
        builder.Append("^FO40,10\n");
        builder.Append($"{format}^FD{document.Barcode}^FS\n");
        builder.Append("^FO40,120\n");
        builder.Append($"^FD{document.ItemName}^FS\n");
        builder.Append("^FO40,164\n");
        builder.Append($"^FD{document.PriceText}^FS\n");
        // Copies is written unchanged as the print quantity.
        builder.Append($"^PQ{document.Copies}\n");
        // No newline follows the closing command.
        builder.Append("^XZ");

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static bool IsThirteenDigits(string text)
    {
        return text.Length == 13 && text.All(static c => c is >= '0' and <= '9');
    }
}
