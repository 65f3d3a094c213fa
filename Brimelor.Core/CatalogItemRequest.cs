namespace Brimelor.Core;

/// <summary>
/// The fields of a catalog item request: name, optional barcode, sale price
/// and margin percent.
/// </summary>
public sealed record CatalogItemRequest(
    string Name,
    string? Barcode,
    long SalePrice,
    int MarginPercent);
