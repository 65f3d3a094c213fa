namespace Brimelor.Core;

/// <summary>The invoice-discount allocation rule: pro-rata by amount over running totals. No mutable state.</summary>
/// <remarks>
/// One invoice-level discount is spread over the lines. Each line takes the
/// rounded share of the running total up to and including it, less what the
/// earlier lines already took, so the shares sum to the discount exactly and a
/// zero-amount line takes nothing. A zero discount gives every line zero.
/// </remarks>
public static class DiscountAllocation
{
    /// <summary>
    /// Splits one discount over the given amounts, pro-rata and half-away-from-zero.
    /// </summary>
    /// <param name="amounts">Each line's pre-discount amount, in list order; at least one, none negative.</param>
    /// <param name="discount">The total discount in piasters; at least zero, at most the sum of the amounts.</param>
    /// <returns>The per-line discounts, in order; they sum to <paramref name="discount"/>.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="amounts"/> is null.</exception>
    /// <exception cref="ArgumentException">When <paramref name="amounts"/> is empty.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When an amount or the discount is negative, or when the discount exceeds the
    /// amounts' sum.
    /// </exception>
    /// <exception cref="OverflowException">When the amounts' sum does not fit in a signed 64-bit integer.</exception>
    public static IReadOnlyList<long> Allocate(IReadOnlyList<long> amounts, long discount)
    {
        ArgumentNullException.ThrowIfNull(amounts);
        if (amounts.Count == 0)
        {
            throw new ArgumentException("At least one amount is required.", nameof(amounts));
        }

        // The list is copied once and each value is checked as it is copied. The loop below then
        // reads only the copy.
        var values = new long[amounts.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = amounts[i];
            if (values[i] < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amounts), values[i], "Amounts must not be negative.");
            }
        }

        ArgumentOutOfRangeException.ThrowIfNegative(discount);
        long sum = 0;
        foreach (var value in values)
        {
            sum = checked(sum + value);
        }

        // With discount ≤ sum, any non-zero discount implies a positive sum, so the division below
        // never divides by zero.
        if (discount > sum)
        {
            throw new ArgumentOutOfRangeException(
                nameof(discount),
                discount,
                "Discount must not be more than the sum of the amounts.");
        }

        var result = new long[values.Length];
        // This also covers a zero sum, where the division below would be undefined.
        if (discount == 0)
        {
            return Array.AsReadOnly(result);
        }

        long prefix = 0;
        long allocated = 0;
        for (var i = 0; i < values.Length; i++)
        {
            // The prefix never exceeds the already checked sum, so this addition cannot overflow.
            prefix += values[i];
            // Pro-rata, rounded half away from zero: discount × prefix / sum,
            // the numerator taken as a 128-bit product.
            var raised = PriceRounding.RoundedQuotient(
                checked((Int128)discount * prefix),
                sum);
            // The prefix never decreases, so no share is negative. For example, amounts 100, 100,
            // 100 with discount 10 give raised values 3, 7, 10 and shares 3, 4, 3. A zero-amount
            // line leaves the prefix unchanged and takes 0.
            result[i] = checked(raised - allocated);
            allocated = raised;
        }

        return Array.AsReadOnly(result);
    }
}
