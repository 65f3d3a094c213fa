using System.Globalization;

namespace Brimelor.Core;

/// <summary>No dirham rate is on hand for a day: nobody had entered one on that business day or before.</summary>
public sealed class DirhamRateMissingException : InvalidOperationException
{
	/// <summary>
	/// The date uses the invariant culture, so the message reads the same under any culture.
	/// </summary>
	public DirhamRateMissingException(DateOnly businessDay)
		: base($"No dirham rate was entered on or before {businessDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.") =>
		BusinessDay = businessDay;

	public DateOnly BusinessDay { get; }
}

/// <summary>The rules of entering a dirham exchange rate, and of which rate applies on a day.</summary>
public static class DirhamRates
{
	/// <summary>The entry of <paramref name="piastersPerDirham" />, normalized now and carrying its business day.</summary>
	public static DirhamRateEntry Compute(
		long piastersPerDirham,
		string? note,
		DirhamRate? latest,
		DateTimeOffset nowUtc)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(piastersPerDirham, 1L);
		BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
		var normalizedNote = EntryNote.Normalize(note);
		var businessDay = BusinessCalendar.DayOf(nowUtc);
		// Entry times never go backwards; an equal time is allowed. The note is normalized before
		// this check, so a bad note fails first.
		if (latest is not null && nowUtc < latest.EnteredAtUtc)
			throw new InvalidOperationException("The clock is before the time of the latest dirham rate entry.");
		return new DirhamRateEntry(nowUtc, businessDay, piastersPerDirham, normalizedNote);
	}

	/// <summary>
	/// The entry that applies on <paramref name="day" />, null when nobody entered one on or before it. The rates are the business days
	/// up to and including the one asked about; the applying one is the one with the highest database key among them.
	/// </summary>
	public static DirhamRate? EffectiveFor(DateOnly day, IReadOnlyList<DirhamRate> entriesUpToDay)
	{
		ArgumentNullException.ThrowIfNull(entriesUpToDay);
		var ids = new HashSet<long>();
		DirhamRate? applying = null;
		foreach (var entry in entriesUpToDay)
		{
			if (entry is null)
				throw new ArgumentException("The list holds a null entry.", nameof(entriesUpToDay));
			// A later entry is refused, not skipped, so the caller must filter by day.
			if (entry.BusinessDay > day)
				throw new ArgumentException("The list holds an entry of a later business day.", nameof(entriesUpToDay));
			if (!ids.Add(entry.Id))
				throw new ArgumentException("The list holds two entries with the same id.", nameof(entriesUpToDay));
			if (applying is null || entry.Id > applying.Id)
				applying = entry;
		}
		return applying;
	}

	/// <summary><see cref="EffectiveFor" />, throwing <see cref="DirhamRateMissingException" /> when there is none.</summary>
	public static DirhamRate RequireFor(DateOnly day, IReadOnlyList<DirhamRate> entriesUpToDay) =>
		EffectiveFor(day, entriesUpToDay) ?? throw new DirhamRateMissingException(day);

	/// <summary>
	/// What <paramref name="quantity" /> units at <paramref name="unitCostFils" /> fils each cost at <paramref name="rate" />, which must
	/// be usable at <paramref name="purchaseAtUtc" />, in piasters.
	/// </summary>
	public static long PurchaseCostAt(DirhamRate rate, DateTimeOffset purchaseAtUtc, long quantity, long unitCostFils)
	{
		RequireRateUsableAt(rate, purchaseAtUtc, nameof(purchaseAtUtc));
		return PurchaseCost.ToPiasters(quantity, unitCostFils, rate.PiastersPerDirham);
	}

	/// <summary>The piaster sell price a dirham purchase of <paramref name="unitCostFils" /> fils each suggests, <see cref="Pricing.SellPrice" /> at the rate on hand at <paramref name="nowUtc" />.</summary>
	public static long SuggestedSellPrice(DirhamRate rate, DateTimeOffset nowUtc, long unitCostFils, int marginPercent)
	{
		RequireRateUsableAt(rate, nowUtc, nameof(nowUtc));
		return Pricing.SellPrice(unitCostFils, rate.PiastersPerDirham, marginPercent);
	}

	private static void RequireRateUsableAt(DirhamRate rate, DateTimeOffset atUtc, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(atUtc))] string? paramName = null)
	{
		ArgumentNullException.ThrowIfNull(rate);
		BusinessCalendar.RequireUtc(atUtc, paramName);
		// A rate from an earlier day passes even if a newer one exists. Only a rate from a later
		// day is refused.
		if (BusinessCalendar.DayOf(atUtc) < rate.BusinessDay)
			throw new ArgumentException("The rate was entered on a later business day.", paramName);
	}
}
