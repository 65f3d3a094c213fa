namespace Brimelor.Core;

/// <summary>
/// The precomputed, validated content of one price sticker — the single value the label
/// surface renders and every label printer rasterizes, so the screen preview and the paper
/// cannot disagree about a single character.
/// </summary>
/// <remarks>
/// Text lengths are refused here rather than clamped by the codec: a shop name with an
/// Arabic alias is easy to type and ugly on a label, and the fix belongs at the entry field.
/// </remarks>
public sealed class LabelDocument
{
    /// <summary>The longest shop name a sticker carries, in characters after trimming.</summary>
    public const int MaxShopNameLength = 40;

    /// <summary>The longest item name a sticker carries, in characters after trimming.</summary>
    public const int MaxItemNameLength = 80;

    /// <summary>The fewest copies a print job may ask for.</summary>
    public const int MinCopies = 1;

    /// <summary>The most copies a print job may ask for in one press of Print.</summary>
    public const int MaxCopies = 99;

    public LabelDocument(string shopName, string itemName, string priceText, string barcode, int copies)
    {
        ArgumentNullException.ThrowIfNull(shopName);
        shopName = shopName.Trim();
        // Trimmed first, so padding does not count toward the limit, and an all-space name has
        // length zero and is refused.
        if (shopName.Length is > MaxShopNameLength or 0)
            throw new ArgumentException(
                $"A shop name is 1 to {MaxShopNameLength} characters after trimming.", nameof(shopName));

        ArgumentNullException.ThrowIfNull(itemName);
        itemName = itemName.Trim();
        if (itemName.Length is > MaxItemNameLength or 0)
            throw new ArgumentException(
                $"An item name is 1 to {MaxItemNameLength} characters after trimming.", nameof(itemName));

        ArgumentNullException.ThrowIfNull(priceText);
        // Price text is only trimmed. It has no length rule and may be empty.
        priceText = priceText.Trim();

        ArgumentNullException.ThrowIfNull(barcode);
        var trimmed = barcode.Trim();
        // Normalizes the raw text but compares it with the trimmed text. A barcode is accepted
        // only if it is already normalized apart from outer spaces; it is never rewritten. A null
        // from NormalizeBarcode counts as a refusal.
        var normalized = CatalogRules.NormalizeBarcode(barcode);
        if (normalized is null || !string.Equals(normalized, trimmed, StringComparison.Ordinal))
            throw new ArgumentException("The barcode is not in catalog-normalized form.", nameof(barcode));

        if (copies is < MinCopies or > MaxCopies)
            throw new ArgumentOutOfRangeException(nameof(copies), copies, $"copies must be within {MinCopies}..{MaxCopies}.");

        ShopName = shopName;
        ItemName = itemName;
        PriceText = priceText;
        Barcode = trimmed;
        Copies = copies;
    }

    /// <summary>The configured shop name, trimmed.</summary>
    public string ShopName { get; }

    /// <summary>The item's name, trimmed.</summary>
    public string ItemName { get; }

    /// <summary>The sell price already written as text, trimmed.</summary>
    public string PriceText { get; }

    /// <summary>The catalog barcode, normalized exactly as <see cref="CatalogRules.NormalizeBarcode"/> produces it.</summary>
    public string Barcode { get; }

    /// <summary>How many stickers this job prints (1‒99).</summary>
    public int Copies { get; }
}
