namespace Brimelor.Core;

/// <summary>
/// What a licence costs: a monthly and a yearly price in US dollars, and the fixed
/// number of piasters one US dollar counts for. The rate is a constant supplied by
/// the caller, not a live exchange rate.
/// </summary>
public sealed record LicensePrices
{
	/// <exception cref="ArgumentOutOfRangeException">Either price is negative, or the rate is below one.</exception>
	public LicensePrices(long monthlyUsd, long yearlyUsd, long usdToPiasters)
	{
		// A price of zero is allowed. The product is not checked here, so an overflow appears only
		// when MonthlyPiasters or YearlyPiasters is read. Example: 10 USD at 100 piasters gives
		// 1,000.
		ArgumentOutOfRangeException.ThrowIfNegative(monthlyUsd);
		ArgumentOutOfRangeException.ThrowIfNegative(yearlyUsd);
		// Zero would make a priced licence cost zero piasters.
		ArgumentOutOfRangeException.ThrowIfLessThan(usdToPiasters, 1L);

		MonthlyUsd = monthlyUsd;
		YearlyUsd = yearlyUsd;
		UsdToPiasters = usdToPiasters;
	}

	/// <summary>
	/// What one month of use costs, in US dollars.
	/// </summary>
	public long MonthlyUsd { get; }

	/// <summary>
	/// What one full year costs, in US dollars.
	/// </summary>
	public long YearlyUsd { get; }

	/// <summary>
	/// How many piasters one US dollar counts for.
	/// </summary>
	public long UsdToPiasters { get; }

	/// <summary>
	/// The monthly price in piasters, exactly.
	/// </summary>
	/// <exception cref="OverflowException">
	/// The product does not fit in a signed 64-bit integer.
	/// </exception>
	public long MonthlyPiasters => checked(MonthlyUsd * UsdToPiasters);

	/// <summary>
	/// The yearly price in piasters, exactly.
	/// </summary>
	/// <exception cref="OverflowException">
	/// The product does not fit in a signed 64-bit integer.
	/// </exception>
	public long YearlyPiasters => checked(YearlyUsd * UsdToPiasters);
}
