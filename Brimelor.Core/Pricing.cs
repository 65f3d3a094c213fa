namespace Brimelor.Core;

/// <summary>
/// The single place the dirham→EGP selling price is computed.
/// </summary>
/// <remarks>
/// A buy-time cost is recorded in dirhams; the EGP selling price is derived — never typed at
/// buy time, where EGP cost is not yet known — as the dirham cost converted at the rate,
/// plus the per-item margin, rounded to the nearest 500 EGP (50,000 piasters):
///
/// <code>sell = round( cost_fils × rate_piasters × (100 + margin_pct) / 500,000,000 ) × 50,000</code>
///
/// Every intermediate is an exact integer (no floating point), and the checked arithmetic
/// rejects an over-large cost or rate rather than silently wrapping it.
/// </remarks>
public static class Pricing
{
    public const long FilsPerDirham = 100;
    private const long PercentBase = 100;

    /// <summary>
    /// The EGP selling price for an item acquired at <paramref name="costFils"/> (dirham cost)
    /// when the dirham rate is <paramref name="dirhamRatePiasters"/> (whole piasters, e.g. 735
    /// for 7.35 EGP/AED) and the item's margin is <paramref name="marginPercent"/> (a whole-number
    /// percent, at least -100).
    /// </summary>
    public static long SellPrice(long costFils, long dirhamRatePiasters, int marginPercent)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(costFils);
        ArgumentOutOfRangeException.ThrowIfNegative(dirhamRatePiasters);
        // A margin more negative than -100% would make the numerator negative and the
        // price with it — a buy-time entry that is outright invalid.
        ArgumentOutOfRangeException.ThrowIfLessThan(marginPercent, -PercentBase);

        // For example, 100,000 fils (1,000 AED) at 735 with margin 20 gives 100,000 × 735 × 120 =
        // 8,820,000,000. A margin of -100 makes it zero and the price zero.
        var numerator = checked(
            costFils * dirhamRatePiasters * (PercentBase + marginPercent));
        // Fils per dirham × percent base × piasters per rounding step.
        const long denominator = 500_000_000;

        // 8,820,000,000 / 500,000,000 = 17.64, which rounds to 18 steps. The denominator must
        // follow StepPiasters and both per-unit bases if any of them changes.
        var ceilUnits = PriceRounding.RoundedQuotient(numerator, denominator);

        // 18 steps × 50,000 = 900,000 piasters, which is 9,000 EGP.
        return checked(ceilUnits * PriceRounding.StepPiasters);
    }
}

/// <summary>
/// Rounding of prices to a whole number of steps, to the nearest step with halves
/// rounded away from zero.
/// </summary>
public static class PriceRounding
{
    /// <summary>The step every shop price rounds to: 500 EGP, in piasters.</summary>
    public const long StepPiasters = 50_000;

    /// <summary>
    /// Rounds a price to the nearest <see cref="StepPiasters"/> (500 EGP), halves away from zero.
    /// </summary>
    public static long RoundToNearest500Pounds(long piasters) =>
        checked(RoundedQuotient(piasters, StepPiasters) * StepPiasters);

    /// <summary>
    /// <c>numerator / denominator</c> rounded to the nearest integer, halves away from zero,
    /// for a positive <paramref name="denominator"/>.
    /// </summary>
    internal static long RoundedQuotient(long numerator, long denominator)
    {
        if (denominator <= 0)
            throw new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be positive.");

        // C#'s % follows the dividend's sign (unlike Python's floor-based %), so the rounding
        // correction must branch on |remainder| directly rather than assuming remainder >= 0.
        var quotient = numerator / denominator;
        var remainder = numerator % denominator;
        var absRemainder = remainder < 0 ? -remainder : remainder;
        // Compares r with d − r instead of 2r ≥ d, so doubling a large remainder cannot overflow.
        // Exact halves round away from zero: 125,000 / 50,000 gives 3, and -7 / 2 gives -4.
        if (absRemainder >= denominator - absRemainder)
            quotient = numerator < 0 ? checked(quotient - 1) : checked(quotient + 1);
        return quotient;
    }

    /// <summary>
    /// The same rounding for a numerator wider than 64 bits; the rounded result must fit
    /// a <c>long</c>, else it throws on overflow.
    /// </summary>
    internal static long RoundedQuotient(System.Int128 numerator, long denominator)
    {
        if (denominator <= 0)
            throw new ArgumentOutOfRangeException(nameof(denominator), "Denominator must be positive.");

        var dividend = (System.Int128)denominator;
        var quotient = numerator / dividend;
        var remainder = numerator % dividend;
        var absRemainder = remainder < 0 ? -remainder : remainder;
        if (absRemainder >= dividend - absRemainder)
            quotient = numerator < 0 ? checked(quotient - 1) : checked(quotient + 1);
        // The wide quotient is narrowed with checked, so a result beyond long throws
        // OverflowException.
        return checked((long)quotient);
    }
}
