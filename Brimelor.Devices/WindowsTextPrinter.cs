/*
 * Builds a plain-text receipt as UTF-8 bytes: the shop header, a 40-dash rule, one row per item,
 * then the totals and any optional payment rows, each ending in CRLF. An optional row appears only
 * when its text is non-null; the phone line appears only when it is non-empty. Each Arabic label
 * comes before its value.
 */
using System.Text;
using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Printer handler that renders the receipt for a Windows text printer as a UTF-8 text artifact.
/// </summary>
public sealed class WindowsTextPrinter : IReceiptPrinter
{
    public byte[] Build(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var builder = new StringBuilder();
        builder.Append(document.ShopName).Append("\r\n");

        if (!string.IsNullOrEmpty(document.ShopPhone))
        {
            builder.Append(document.ShopPhone).Append("\r\n");
        }

        builder.Append(new string('-', 40)).Append("\r\n");

        // Fields are joined with two spaces and no padding, so columns line up only when the
        // values have equal widths.
        foreach (var line in document.Lines)
        {
            builder.Append(line.Name)
                .Append("  ")
                .Append(line.QuantityText)
                .Append("  ")
                .Append(line.UnitPriceText)
                .Append("  ")
                .Append(line.AmountText)
                .Append("\r\n");
        }

        builder.Append("الإجمالي الفرعي  ").Append(document.SubtotalText).Append("\r\n");

        // Only null skips a row; an empty string still prints the label with nothing after it.
        if (document.DiscountText is not null)
        {
            builder.Append("الخصم  ").Append(document.DiscountText).Append("\r\n");
        }

        builder.Append("الإجمالي  ").Append(document.TotalText).Append("\r\n");

        if (document.ReceivedText is not null)
        {
            builder.Append("المدفوع  ").Append(document.ReceivedText).Append("\r\n");
        }

        if (document.ChangeText is not null)
        {
            builder.Append("الباقي  ").Append(document.ChangeText).Append("\r\n");
        }

        if (document.TransactionNumberText is not null)
        {
            builder.Append("الدفع: بنكك — رقم العملية  ").Append(document.TransactionNumberText).Append("\r\n");
        }

        if (document.TransferredText is not null)
        {
            builder.Append("المبلغ المحوَّل  ").Append(document.TransferredText).Append("\r\n");
        }

        // A trailing blank line ends the receipt.
        builder.Append("\r\n");

        // Encoding.UTF8.GetBytes writes no byte-order mark.
        return Encoding.UTF8.GetBytes(builder.ToString());
    }
}
