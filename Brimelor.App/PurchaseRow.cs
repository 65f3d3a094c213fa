namespace Brimelor.App;

/// <summary>One purchase line as displayed.</summary>
public sealed record PurchaseRow(
    long Id,
    long ItemId,
    string Name,
    string QuantityText,
    string UnitCostText,
    string TotalCostText,
    bool IsReversal);
