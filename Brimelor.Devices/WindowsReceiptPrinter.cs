using Brimelor.Core;

namespace Brimelor.Devices;

/// <summary>
/// Printer handler that builds the Windows receipt page as a PNG artifact: the A4 page rendered
/// at 200 dpi in the configured layout.
/// </summary>
public sealed class WindowsReceiptPrinter : IReceiptPrinter
{
    public const int BuildDpi = 200;
    private readonly WindowsPageLayout _layout;

    /// <exception cref="ArgumentOutOfRangeException">The layout is undefined.</exception>
    public WindowsReceiptPrinter(WindowsPageLayout layout)
    {
        // Validated here too, so a bad layout fails at construction instead of on the first Build.
        if (layout is not (WindowsPageLayout.FullInvoice or WindowsPageLayout.ReceiptTop))
        {
            throw new ArgumentOutOfRangeException(nameof(layout), layout, "The Windows page layout is undefined.");
        }

        _layout = layout;
    }

    public byte[] Build(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // At 200 dpi the raw page is 1654*2339*3 = 11,606,118 bytes before PNG encoding.
        return RgbPng.Encode(WindowsPageBuilder.Build(document, _layout, BuildDpi));
    }
}
