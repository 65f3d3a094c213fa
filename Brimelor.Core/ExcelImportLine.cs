using System;

namespace Brimelor.Core;

/// <summary>
/// One import row as a posting-ready line. Each line is exactly one of two disjoint shapes:
/// <see cref="ItemId"/> + <see cref="Quantity"/> for a stock addition, or <see cref="NewItem"/> (the item
/// record to create) + <see cref="Quantity"/> for a brand-new item. It carries the file's own cost figures
/// verbatim.
/// </summary>
/// <param name="ItemId">
/// The existing item this line adds stock to, when this is a stock addition; <see langword="null"/> when
/// it creates a new item.
/// </param>
/// <param name="NewItem">
/// The item record to create, when this line is a brand-new item; <see langword="null"/> when it adds
/// stock to an existing item.
/// </param>
/// <param name="Quantity">Pieces to book — whole, strictly positive.</param>
/// <param name="Currency">The currency <paramref name="UnitCostFils"/> / <paramref name="UnitCostPiasters"/> are denominated in.</param>
/// <param name="UnitCostFils">
/// The file's own fils cost per item. Validated only when <paramref name="Currency"/> is
/// <see cref="PurchaseCurrency.Dirham"/>.
/// </param>
/// <param name="UnitCostPiasters">
/// The file's own piaster cost per item. Validated only when <paramref name="Currency"/> is not
/// <see cref="PurchaseCurrency.Dirham"/>.
/// </param>
public sealed record ExcelImportLine
{
    public ExcelImportLine(
        long? itemId,
        CatalogItemRequest? newItem,
        long quantity,
        PurchaseCurrency currency,
        long unitCostFils,
        long unitCostPiasters)
    {
        // True when both are missing or both are set, so a line can never be both a stock addition
        // and a new item, nor neither.
        if (!itemId.HasValue == (newItem is null))
        {
            throw new ArgumentException("An import line needs exactly one of an existing item id or a new item.");
        }

        // Zero is rejected as well as negative.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);

        // Rejects integers cast to the enum that match no named value, so these never fall through
        // to the piaster check.
        if (!Enum.IsDefined(currency))
        {
            throw new ArgumentOutOfRangeException(nameof(currency), "The import line currency is not a defined value.");
        }

        // Only the cost in the line's own currency is checked; the other figure is stored as given
        // and may be negative.
        if (currency == PurchaseCurrency.Dirham)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(unitCostFils);
        }
        else
        {
            ArgumentOutOfRangeException.ThrowIfNegative(unitCostPiasters);
        }

        ItemId = itemId;
        NewItem = newItem;
        Quantity = quantity;
        Currency = currency;
        UnitCostFils = unitCostFils;
        UnitCostPiasters = unitCostPiasters;
    }

    /// <summary>
    /// A with expression sets these directly, without rerunning the constructor checks.
    /// </summary>
    public long? ItemId { get; init; }

    public CatalogItemRequest? NewItem { get; init; }

    public long Quantity { get; init; }

    public PurchaseCurrency Currency { get; init; }

    public long UnitCostFils { get; init; }

    public long UnitCostPiasters { get; init; }
}
