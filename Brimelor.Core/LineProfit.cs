namespace Brimelor.Core;

/// <summary>
/// The single place where a sold line's profit is computed — the arithmetic the owner
/// verifies by hand, and the only place in the app that may compute it.
/// </summary>
/// <remarks>
/// Profit on a sale is revenue minus the actual cost of the goods sold, which moving-average
/// inventory already produces at posting time.
/// </remarks>
public static class LineProfit
{
    /// <summary>
    /// The profit on one sold line: revenue (unit price × quantity) less the cost of those
    /// units, in piasters — the same unit the cost of sales is expressed in.
    /// </summary>
    /// <param name="unitPrice">Selling price per unit (≥ 0).</param>
    /// <param name="quantity">Units sold (&gt; 0).</param>
    /// <param name="costOfSales">Cost of those units (≥ 0).</param>
    public static long Compute(long unitPrice, long quantity, long costOfSales)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(unitPrice);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(costOfSales);

        // For example, 2,500 × 3 = 7,500 revenue less 6,000 cost gives 1,500. A loss comes back
        // negative; overflow throws rather than wraps.
        return Money.Subtract(checked(unitPrice * quantity), costOfSales);
    }
}
