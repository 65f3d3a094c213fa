namespace Brimelor.Core;

/// <summary>
/// The page layout a document uses on the platform's print subsystem.
/// </summary>
public enum WindowsPageLayout
{
    /// <summary>
    /// Starts at 1, so the default zero names no layout.
    /// </summary>
    ReceiptTop = 1,
    FullInvoice,
}
