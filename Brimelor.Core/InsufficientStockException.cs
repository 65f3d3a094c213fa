namespace Brimelor.Core;

/// <summary>Raised when a sale asks for units the stock does not hold.</summary>
public sealed class InsufficientStockException : InvalidOperationException
{
    /// <param name="requested">The quantity the item was asked to give.</param>
    /// <param name="available">The quantity actually in stock.</param>
    public InsufficientStockException(long requested, long available)
        : base($"Requested {requested} units but only {available} are in stock.")
    {
        // This form leaves ItemId null. InventoryItem.Sell uses it because the item holds no id of
        // its own.
        Requested = requested;
        Available = available;
    }

    /// <param name="itemId">The item id the exception refers to.</param>
    /// <param name="requested">The quantity the item was asked to give.</param>
    /// <param name="available">The quantity actually in stock.</param>
    public InsufficientStockException(long itemId, long requested, long available)
        : base($"Item {itemId}: requested {requested} units but only {available} are in stock.")
    {
        // This form is for callers that know which item ran short.
        ItemId = itemId;
        Requested = requested;
        Available = available;
    }

    /// <summary>The item id the exception refers to, when known.</summary>
    public long? ItemId { get; }

    /// <summary>The quantity the item was asked to give.</summary>
    public long Requested { get; }

    /// <summary>The quantity actually in stock.</summary>
    public long Available { get; }
}
