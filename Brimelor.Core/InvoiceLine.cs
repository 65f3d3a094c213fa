namespace Brimelor.Core;

/// <summary>One sale line as stored: its slot in the invoice, its item, and its figures.</summary>
/// <remarks>
/// The model is read-only. Amount, NetAmount and Profit are derived, never
/// stored or accepted.
/// </remarks>
public sealed class InvoiceLine
{
    /// <param name="lineNumber">The line's 1-based slot in the invoice; at least one.</param>
    /// <param name="itemId">The stocked item sold on this line; at least one.</param>
    /// <param name="quantity">The sold quantity in base units; positive.</param>
    /// <param name="unitPrice">The unit price in piasters; non-negative.</param>
    /// <param name="discount">The line's allocated share of any invoice-level discount, in piasters; non-negative, at most the line amount.</param>
    /// <param name="cost">The cost of the units sold, fixed at sale time; non-negative.</param>
    public InvoiceLine(int lineNumber, long itemId, long quantity, long unitPrice, long discount, long cost)
    {
        // Only the lower bound is checked here. Invoice checks that each number matches its
        // position.
        ArgumentOutOfRangeException.ThrowIfLessThan(lineNumber, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(itemId, 1);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(unitPrice);
        ArgumentOutOfRangeException.ThrowIfNegative(discount);
        ArgumentOutOfRangeException.ThrowIfNegative(cost);
        // The product is checked, so a line whose amount would not fit in a long throws rather
        // than wrapping.
        var amount = checked(quantity * unitPrice);
        // With the discount capped at the amount, NetAmount below is never negative.
        if (discount > amount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(discount),
                discount,
                "Line discount must not be more than the line amount.");
        }

        LineNumber = lineNumber;
        ItemId = itemId;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Amount = amount;
        Discount = discount;
        NetAmount = amount - discount;
        Cost = cost;
        // Cost is never compared with the price, so a below-cost line is accepted and its profit
        // comes out negative.
        Profit = Money.Subtract(LineProfit.Compute(unitPrice, quantity, cost), discount);
    }

    /// <summary>The line's 1-based slot in the invoice, in list order; at least one.</summary>
    public int LineNumber { get; }

    /// <summary>The item sold on this line; the item's own id, at least one.</summary>
    public long ItemId { get; }

    /// <summary>The sold quantity, in base units; positive.</summary>
    public long Quantity { get; }

    /// <summary>The unit price in piasters.</summary>
    public long UnitPrice { get; }

    /// <summary>The line amount in piasters: <see cref="UnitPrice"/> times <see cref="Quantity"/>. Derived, never stored or accepted.</summary>
    public long Amount { get; }

    /// <summary>The line's allocated share of any invoice-level discount, in piasters; zero when the invoice carries none.</summary>
    public long Discount { get; }

    /// <summary>The line amount less its own discount: what the customer actually owes for this line.</summary>
    public long NetAmount { get; }

    /// <summary>
    /// The cost of the units sold, fixed at sale time.
    /// </summary>
    public long Cost { get; }

    /// <summary>
    /// The line's profit: <see cref="LineProfit.Compute"/> of the unit price,
    /// quantity and cost, less the allocated discount; negative on a below-cost
    /// sale. Derived, never stored or accepted.
    /// </summary>
    public long Profit { get; }
}
