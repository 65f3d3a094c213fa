/*
 * Immutable records for spreadsheet item rows: ExcelRawRow holds only nullable text, while
 * ExcelImportRow keeps that text beside parsed numbers, a status and an optional error code.
 */
namespace Brimelor.Core;

/// <summary>
/// Unit cost has two nullable fields, one in fils and one in piasters, and either may be absent.
/// </summary>
public sealed record ExcelImportRow(int RowNumber, string ItemName, string DeviceName, string? Barcode,
    string? SalePriceText, string? CostText, string? CurrencyText, string? QuantityText,
    long Quantity, PurchaseCurrency Currency, long? UnitCostFils, long? UnitCostPiasters,
    long SalePricePiasters, long? MatchItemId, ExcelRowStatus Status, ExcelErrorCode? ErrorCode);

public sealed record ExcelRawRow(int RowNumber, string? ItemName, string? DeviceName, string? Barcode,
    string? SalePriceText, string? CostText, string? CurrencyText, string? QuantityText);

public sealed record ExcelTemplateRow(string Name, string Barcode, long SalePricePiasters,
    PurchaseCurrency Currency, long? UnitCostFils, long? UnitCostPiasters);

/// <summary>
/// Pairs an item id with a purchase currency and the same two nullable unit costs.
/// </summary>
public sealed record ItemLastCost(long ItemId, PurchaseCurrency Currency, long? UnitCostFils, long? UnitCostPiasters);
