/*
 * Describes one row of an Excel preview as preformatted text columns, a status brush and an error
 * flag, plus shared status brushes.
 */
using Avalonia.Media;

namespace Brimelor.App;

public sealed record ExcelPreviewRow(
    int RowNumber,
    string NameText,
    string DeviceText,
    string PriceText,
    string CostText,
    string CurrencyText,
    string QuantityText,
    string StatusText,
    IBrush StatusBrush,
    bool IsError);

/// <summary>
/// Each brush is created once, when the class is first used, and the same instance is returned on
/// every access.
/// </summary>
internal static class ExcelPalette
{
    public static readonly SolidColorBrush Ok = new(Color.Parse("#6FD49A"));
    public static readonly SolidColorBrush Warn = new(Color.Parse("#FFC36B"));
    public static readonly SolidColorBrush Err = new(Color.Parse("#FF7A8A"));
}
