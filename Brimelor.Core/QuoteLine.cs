namespace Brimelor.Core;

/// <summary>One quote line as stored: its slot in the quote, its item, and its figures.</summary>
/// <remarks>
/// Mirrors <see cref="InvoiceLine"/> less cost.
/// </remarks>
/// <param name="LineNumber">The line's 1-based slot in the quote.</param>
/// <param name="ItemId">The item the quote offers; the item's own id.</param>
/// <param name="Quantity">The offered quantity, in base units.</param>
/// <param name="UnitPrice">The unit price in piasters.</param>
/// <param name="Amount">The line amount in piasters: unit price times quantity.</param>
/// <param name="Discount">The line's share of the quote's discount, in piasters; zero when the quote carries none.</param>
public sealed record QuoteLine(
    int LineNumber,
    long ItemId,
    long Quantity,
    long UnitPrice,
    long Amount,
    long Discount);
