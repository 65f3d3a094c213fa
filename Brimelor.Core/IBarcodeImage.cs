namespace Brimelor.Core;

/// <summary>
/// The barcode image renderer: rendering one barcode's image.
/// </summary>
public interface IBarcodeImage
{
    /// <summary>
    /// Renders one barcode's image as PNG bytes.
    /// </summary>
    byte[] RenderPng(string barcode);
}
