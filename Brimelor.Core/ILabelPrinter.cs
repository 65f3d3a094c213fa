namespace Brimelor.Core;

/// <summary>
/// The label printer: builds a label document's printer bytes.
/// </summary>
public interface ILabelPrinter
{
    /// <summary>
    /// Builds the label document's printer bytes.
    /// </summary>
    byte[] Build(LabelDocument document);
}

/// <summary>
/// The printer's command family.
/// </summary>
public enum PrinterKind
{
    /// <summary>ESC/POS command bytes.</summary>
    EscPos = 1,
    /// <summary>TSPL command bytes.</summary>
    Tspl,
    /// <summary>ZPL command bytes.</summary>
    Zpl,
    /// <summary>The platform's print subsystem.</summary>
    Windows,
    /// <summary>The receipt's text on standard output.</summary>
    Console,
    /// <summary>The receipt's image written to a PNG file.</summary>
    Preview,
}
