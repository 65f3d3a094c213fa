namespace Brimelor.Core;

/// <summary>One item's quantity and value-carrying remainder, with the only transitions it permits.</summary>
/// <remarks>
/// The two numbers move together in integer piasters, rounding half away from
/// zero wherever a per-unit share is taken out:
/// <list type="bullet">
/// <item><description>Purchase(q, u): quantity += q; total += q × u, exact.</description></item>
/// <item><description>Sell(q): cost = round(total × q / quantity) while q &lt; quantity; cost = total on the last unit. Then quantity -= q; total -= cost.</description></item>
/// <item><description>ReturnStock and PurchaseAtTotal: quantity += q; total += the given total, exact.</description></item>
/// <item><description>RemoveAtTotal: quantity -= q; total -= the given total, exact; refused when it would leave anything negative, or value at zero quantity.</description></item>
/// </list>
/// </remarks>
public sealed class InventoryItem
{
    /// <summary>A zero item: quantity zero, total zero.</summary>
    public InventoryItem()
    {
    }

    /// <summary>
    /// The one path that builds an item from stored fields, enforcing the
    /// invariants: quantity at least zero, total at least zero, and total zero
    /// whenever quantity is zero.
    /// </summary>
    /// <param name="quantity">The stored quantity; at least zero.</param>
    /// <param name="totalCost">The stored value carrier in piasters; at least zero, zero when quantity is zero.</param>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="quantity"/> or <paramref name="totalCost"/> is negative.</exception>
    /// <exception cref="ArgumentException">When <paramref name="quantity"/> is zero and <paramref name="totalCost"/> is not.</exception>
    public InventoryItem(long quantity, long totalCost)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(totalCost);
        // Value at zero quantity could never leave the item, since no unit is left to sell.
        // AverageCost would also read 0 while value is still held.
        if (quantity == 0 && totalCost != 0)
        {
            throw new ArgumentException(
                "An item with zero quantity must have zero total cost.",
                nameof(totalCost));
        }

        Quantity = quantity;
        TotalCost = totalCost;
    }

    /// <summary>The number of units currently in stock; at least zero.</summary>
    public long Quantity { get; private set; }

    /// <summary>The value carrier in piasters; at least zero, and zero whenever <see cref="Quantity"/> is zero.</summary>
    public long TotalCost { get; private set; }

    /// <summary>The derived per-unit cost: 0 at quantity zero, otherwise round(total / quantity). Never stored, never negative.</summary>
    public long AverageCost => Quantity == 0 ? 0 : PriceRounding.RoundedQuotient(TotalCost, Quantity);

    /// <summary>
    /// A purchase adds exact value. Zero and negative quantities are rejected.
    /// </summary>
    /// <param name="quantity">The positive additional quantity; at least one.</param>
    /// <param name="unitCost">The unit cost in piasters; at least zero.</param>
    public void Purchase(long quantity, long unitCost)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(unitCost);
        // Every new figure goes into a local before either property changes, so an overflow leaves
        // the item untouched. For example, 3 units at 250 added to 2 units worth 480 give 5 units
        // worth 1,230.
        var newQuantity = checked(Quantity + quantity);
        var increment = checked(quantity * unitCost);
        var newTotal = checked(TotalCost + increment);
        Quantity = newQuantity;
        TotalCost = newTotal;
    }

    /// <summary>
    /// Sells <paramref name="quantity"/> units and returns the cost taken out of
    /// this item's remainder, rounded per the average; the last unit takes the
    /// exact remainder.
    /// </summary>
    /// <param name="quantity">The positive sold quantity; at least one.</param>
    /// <returns>The cost taken out of the item, in piasters.</returns>
    /// <exception cref="ArgumentOutOfRangeException">When <paramref name="quantity"/> is less than one.</exception>
    /// <exception cref="InsufficientStockException">When <paramref name="quantity"/> exceeds <see cref="Quantity"/>.</exception>
    public long Sell(long quantity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        if (quantity > Quantity)
        {
            throw new InsufficientStockException(quantity, Quantity);
        }

        // The last units take the exact remainder, so no value is stranded at zero quantity. For
        // example, with 3 units worth 100, selling one at a time takes round(100/3)=33, then
        // round(67/2)=34, then the final 33, which sums to 100.
        var paidOut = quantity == Quantity
            ? TotalCost
            : PriceRounding.RoundedQuotient(checked(quantity * TotalCost), Quantity);
        // The remaining total may reach zero while units remain. Only the reverse, value at zero
        // quantity, is barred.
        Quantity -= quantity;
        TotalCost -= paidOut;
        return paidOut;
    }

    /// <summary>
    /// A return restores exact value. The recorded cost is whatever the
    /// sale signed out, so nothing is re-rounded on the way back.
    /// </summary>
    /// <param name="quantity">The positive returned quantity; at least one.</param>
    /// <param name="totalCost">The recorded cost of the sale line; at least zero.</param>
    public void ReturnStock(long quantity, long totalCost)
        => AddAtTotal(quantity, totalCost);

    /// <summary>
    /// A purchase whose value increment is already computed and must not be rounded
    /// per unit.
    /// </summary>
    /// <param name="quantity">The positive quantity added; at least one.</param>
    /// <param name="totalCost">The value added in piasters; at least zero.</param>
    public void PurchaseAtTotal(long quantity, long totalCost)
        => AddAtTotal(quantity, totalCost);

    /// <summary>Shared add used by the transitions that pass a computed total.</summary>
    private void AddAtTotal(long quantity, long totalCost)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(totalCost);
        // Same locals-first order as Purchase: an overflow leaves both numbers as they were.
        var newQuantity = checked(Quantity + quantity);
        var newTotal = checked(TotalCost + totalCost);
        Quantity = newQuantity;
        TotalCost = newTotal;
    }

    /// <summary>
    /// Removes a quantity together with an already-computed value, exactly.
    /// </summary>
    /// <param name="quantity">The positive quantity removed; at least one.</param>
    /// <param name="totalCost">The value removed in piasters; at least zero.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When <paramref name="quantity"/> is less than one or <paramref name="totalCost"/> is negative.
    /// </exception>
    /// <exception cref="PurchaseNotReversibleException">
    /// When the removal would leave a negative quantity or value, or zero
    /// quantity with value still held.
    /// </exception>
    public void RemoveAtTotal(long quantity, long totalCost)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(totalCost);
        // Short-circuit order matters: Quantity - quantity is evaluated only after quantity ≤
        // Quantity has passed. The third test keeps zero quantity from holding value.
        if (quantity > Quantity
            || totalCost > TotalCost
            || (Quantity - quantity == 0 && TotalCost - totalCost != 0))
        {
            throw new PurchaseNotReversibleException();
        }

        Quantity -= quantity;
        TotalCost -= totalCost;
    }
}
