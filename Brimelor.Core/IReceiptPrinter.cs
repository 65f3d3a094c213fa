namespace Brimelor.Core;

/// <summary>
/// The receipt printer: builds a receipt document's printer bytes.
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>
    /// Builds the receipt document's printer bytes.
    /// </summary>
    byte[] Build(ReceiptDocument document);
}
