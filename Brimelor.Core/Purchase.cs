namespace Brimelor.Core;

/// <summary>What one purchase record costs, in piasters.</summary>
public static class PurchaseCost
{
	/// <summary>
	/// What a dirham purchase costs, in piasters: the total in fils converted by <see cref="CurrencyConversion.FilsToPiasters" />.
	/// </summary>
	public static long ToPiasters(long quantity, long unitCostFils, long piastersPerDirham)
	{
		// The quantity must be positive, the unit cost may be zero, and the rate must be positive.
		// An overflowing product throws OverflowException instead of wrapping. For example, 3
		// units at 250 fils is 750 fils before conversion.
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
		ArgumentOutOfRangeException.ThrowIfNegative(unitCostFils);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(piastersPerDirham);
		return CurrencyConversion.FilsToPiasters(checked(quantity * unitCostFils), piastersPerDirham);
	}
}

/// <summary>
/// One purchase against an item's stock, as it stands in the database. Construction checks what the database's checks check, so an
/// object that exists holds only database-valid values, and a value this type accepts is accepted as it is.
/// <para>
/// A stock take and a reversal are ordinary purchases: a take taken down by accident is undone by a reversal with a negative quantity
/// and the total it added, and neither the take nor the reversal is altered. A reversal stands against the purchase it takes back,
/// <see cref="ReversesId" />.
/// </para>
/// </summary>
public sealed class Purchase
{
	/// <summary>
	/// The checks run in the order shown, so the first rule broken decides the exception. Nothing
	/// is assigned until every check has passed.
	/// </summary>
	public Purchase(
		long id,
		long itemId,
		DateTimeOffset createdAtUtc,
		long quantity,
		PurchaseCurrency currency,
		long? unitCostFils,
		long? piastersPerDirham,
		long? dirhamRateId,
		long? unitCostPiasters,
		long totalCost,
		string note,
		long? reversesId)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(id, 1L);
		ArgumentOutOfRangeException.ThrowIfLessThan(itemId, 1L);
		BusinessCalendar.RequireUtc(createdAtUtc, nameof(createdAtUtc));
		// A stored time has whole milliseconds. Purchases truncates to this before recording, for
		// example 12:00:00.1234567 to 12:00:00.123.
		if (createdAtUtc.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
			throw new ArgumentException("The purchase time is not in whole milliseconds.", nameof(createdAtUtc));
		// The time names its business day once, from the UTC time.
		var businessDay = BusinessCalendar.DayOf(createdAtUtc);
		if (!Enum.IsDefined(currency))
			throw new ArgumentOutOfRangeException(nameof(currency), "The purchase currency is not defined.");
		if (currency == PurchaseCurrency.Dirham)
		{
			// The currency decides which cost fields exist. A dirham purchase has fils, a rate and
			// a rate id, and a pound purchase has only a piaster unit cost.
			if (unitCostFils is null || piastersPerDirham is null || dirhamRateId is null || unitCostPiasters is not null)
				throw new ArgumentException(
					"A dirham purchase needs unitCostFils, piastersPerDirham and dirhamRateId, and no pound cost.");
			ArgumentOutOfRangeException.ThrowIfNegative(unitCostFils.Value);
			ArgumentOutOfRangeException.ThrowIfNegativeOrZero(piastersPerDirham.Value);
			ArgumentOutOfRangeException.ThrowIfLessThan(dirhamRateId.Value, 1L);
		}
		else
		{
			if (unitCostFils is not null || piastersPerDirham is not null || dirhamRateId is not null || unitCostPiasters is null)
				throw new ArgumentException("A pound purchase needs unitCostPiasters and no dirham fields.");
			ArgumentOutOfRangeException.ThrowIfNegative(unitCostPiasters.Value);
		}
		EntryNote.RequireNormalized(note, nameof(note));
		// A take needs a positive quantity and a total of zero or more; the total is zero when the
		// unit cost is zero. A reversal needs a negative quantity and a total of zero or less.
		if (reversesId is null)
		{
			if (quantity <= 0L)
				throw new ArgumentException("A purchase that is not a reversal has a positive quantity.");
			if (totalCost < 0L)
				throw new ArgumentException("A purchase that is not a reversal has a non-negative total cost.");
		}
		else
		{
			if (quantity >= 0L)
				throw new ArgumentException("A reversal has a negative quantity.");
			if (totalCost > 0L)
				throw new ArgumentException("A reversal has a non-positive total cost.");
			ArgumentOutOfRangeException.ThrowIfLessThan(reversesId.Value, 1L);
			// This checks only that a reversal does not point at itself. Whether the target
			// exists, is a take or belongs to the same item is not checked here.
			if (reversesId == id)
				throw new ArgumentException("A reversal cannot reverse itself.");
		}
		if (currency == PurchaseCurrency.Dirham)
		{
			// A reversal keeps the unit cost and rate of the take with its quantity and total
			// negated, so the magnitudes are compared. Math.Abs throws OverflowException on
			// long.MinValue.
			var cost = PurchaseCost.ToPiasters(Absolute(quantity), unitCostFils!.Value, piastersPerDirham!.Value);
			if (Absolute(totalCost) != cost)
				throw new ArgumentException(
					"The dirham purchase total cost is not PurchaseCost.ToPiasters of its parts.");
		}
		else if (totalCost != checked(quantity * unitCostPiasters!.Value))
		{
			throw new ArgumentException(
				"The pound purchase total cost is not quantity times unit cost.");
		}
		Id = id;
		ItemId = itemId;
		CreatedAtUtc = createdAtUtc;
		BusinessDay = businessDay;
		Quantity = quantity;
		Currency = currency;
		UnitCostFils = unitCostFils;
		PiastersPerDirham = piastersPerDirham;
		DirhamRateId = dirhamRateId;
		UnitCostPiasters = unitCostPiasters;
		TotalCost = totalCost;
		Note = note;
		ReversesId = reversesId;
	}

	public long Id { get; }

	public long ItemId { get; }

	public DateTimeOffset CreatedAtUtc { get; }

	public DateOnly BusinessDay { get; }

	/// <summary>The quantity the take added to the stock, negative on a reversal: what came off it.</summary>
	public long Quantity { get; }

	public PurchaseCurrency Currency { get; }

	/// <summary>What one unit cost in fils when bought in dirhams, null on a pound purchase.</summary>
	public long? UnitCostFils { get; }

	/// <summary>The exchange rate of a dirham purchase, in piasters for one dirham, null on a pound purchase.</summary>
	public long? PiastersPerDirham { get; }

	/// <summary>The dirham rate entry the purchase read its price from, null on a pound purchase.</summary>
	public long? DirhamRateId { get; }

	/// <summary>What one unit cost in piasters when bought in pounds, null on a dirham purchase.</summary>
	public long? UnitCostPiasters { get; }

	/// <summary>What the take added to the total cost, or what the reversal took off it: the same sign as <see cref="Quantity" />.</summary>
	public long TotalCost { get; }

	/// <summary>The writer's note on the take, already normalized by <see cref="EntryNote.Normalize" />; may be the empty string.</summary>
	public string Note { get; }

	/// <summary>On a reversal, the id of the purchase it takes back among the item's <c>purchase</c> rows; null on a take.</summary>
	public long? ReversesId { get; }

	private static long Absolute(long value) =>
		Math.Abs(value);
}
