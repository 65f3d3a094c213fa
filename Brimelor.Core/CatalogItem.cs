/*
 * Validates a catalog item snapshot so that each stored field is already in the form CatalogRules
 * produces. Name and barcode must equal their normalized forms, price and quantity must not be
 * negative, and margin must lie within the rule's bounds. Normalization is checked, not applied,
 * so callers must normalize before constructing.
 */
namespace Brimelor.Core;

/// <summary>
/// A catalog item: name, optional barcode, sale price, margin percent,
/// archive flag and quantity on hand.
/// </summary>
public sealed class CatalogItem
{
    public CatalogItem(
        long itemId,
        string name,
        string? barcode,
        long salePrice,
        int marginPercent,
        bool isArchived,
        long quantity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(itemId, 1);
        ArgumentNullException.ThrowIfNull(name);
        // Normalized form also catches whitespace-only input, which normalizes
        // to null.
        RequireNormalized(name, CatalogRules.NormalizeName, nameof(name), "The name is not in normalized form.");
        // The barcode is optional: null skips the check, but any non-null string must already be
        // normalized.
        if (barcode is not null)
        {
            RequireNormalized(barcode, CatalogRules.NormalizeBarcode, nameof(barcode), "The barcode is not in normalized form.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(salePrice);
        // Both bounds are inclusive, so margins equal to MinMarginPercent or MaxMarginPercent are
        // accepted.
        if (marginPercent is < CatalogRules.MinMarginPercent or > CatalogRules.MaxMarginPercent)
        {
            throw new ArgumentOutOfRangeException(
                nameof(marginPercent), marginPercent,
                "The margin percent is outside -100..1000.");
        }
        // Zero stock is allowed; only a negative quantity is rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(quantity);

        ItemId = itemId;
        Name = name;
        Barcode = barcode;
        SalePrice = salePrice;
        MarginPercent = marginPercent;
        IsArchived = isArchived;
        Quantity = quantity;
    }

    public long ItemId { get; }
    public string Name { get; }
    public string? Barcode { get; }
    public long SalePrice { get; }
    public int MarginPercent { get; }
    public bool IsArchived { get; }
    public long Quantity { get; }

    // Free helper, not an instance method: avoids a captured-this delegate
    // (CatalogRules.NormalizeName/NormalizeBarcode are static method groups).
    private static void RequireNormalized(
        string value, Func<string, string?> normalize, string paramName, string message)
    {
        string? normalized;
        try
        {
            // A normalizer that rejects the value with ArgumentException is treated as returning
            // null. Invalid input then produces this method's own "not in normalized form" error
            // instead of the normalizer's exception.
            normalized = normalize(value);
        }
        catch (ArgumentException)
        {
            normalized = null;
        }
        // The comparison is ordinal, so the value passes only if normalizing changes no character.
        // Because value is non-null, a null result always fails.
        if (!string.Equals(normalized, value, StringComparison.Ordinal))
        {
            throw new ArgumentException(message, paramName);
        }
    }
}
