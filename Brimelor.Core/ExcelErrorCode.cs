namespace Brimelor.Core;

/// <summary>
/// Why a row of an imported stock sheet was refused.
/// </summary>
public enum ExcelErrorCode
{
    /// <summary>
    /// Starts at 1, so the default zero names no error.
    /// </summary>
    EmptyName = 1,
    InvalidQuantity,
    UnknownCurrency,
    InvalidBarcode,
    MissingCostNew,
    MissingCostExisting,
    InvalidCost,
    MissingPrice,
    InvalidPrice,
    EmptyDevice,
    DirhamRateMissing,
    DuplicateName,
    DuplicateBarcode,
    WrongHeaders,
    UnknownItemName,
}
