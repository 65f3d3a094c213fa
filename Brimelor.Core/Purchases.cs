namespace Brimelor.Core;

/// <summary>A purchase that cannot be reversed because part of it was sold.</summary>
public sealed class PurchaseNotReversibleException : InvalidOperationException
{
	public PurchaseNotReversibleException()
		: base("The purchase cannot be reversed because part of it was sold.") { }
}

/// <summary>The rules of taking goods into the stock, and of taking a wrong one back.</summary>
public static class Purchases
{
	/// <summary>
	/// The purchase of <paramref name="quantity" /> units for <paramref name="unitCostFils" /> fils each, paid in dirhams at
	/// <paramref name="rate" />.
	/// </summary>
	public static PurchaseEntry InDirhams(
		long itemId,
		InventoryItem stock,
		long quantity,
		long unitCostFils,
		DirhamRate rate,
		string? note,
		DateTimeOffset nowUtc)
	{
		ArgumentNullException.ThrowIfNull(stock);
		ArgumentNullException.ThrowIfNull(rate);
		ArgumentOutOfRangeException.ThrowIfLessThan(itemId, 1L);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
		ArgumentOutOfRangeException.ThrowIfNegative(unitCostFils);
		BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
		var normalizedNote = EntryNote.Normalize(note);
		// Throws when the rate's business day is later than the purchase's business day.
		var cost = DirhamRates.PurchaseCostAt(rate, nowUtc, quantity, unitCostFils);
		// A copy built from the stock's figures, so PurchaseAtTotal leaves the caller's stock
		// object unchanged.
		var stockAfter = new InventoryItem(stock.Quantity, stock.TotalCost);
		stockAfter.PurchaseAtTotal(quantity, cost);
		return new PurchaseEntry(
			itemId,
			WholeMilliseconds(nowUtc),
			quantity,
			PurchaseCurrency.Dirham,
			unitCostFils,
			rate.PiastersPerDirham,
			rate.Id,
			null,
			cost,
			normalizedNote,
			null,
			stockAfter);
	}

	/// <summary>The purchase of <paramref name="quantity" /> units for <paramref name="unitCostPiasters" /> piasters each, paid in pounds.</summary>
	public static PurchaseEntry InPounds(
		long itemId,
		InventoryItem stock,
		long quantity,
		long unitCostPiasters,
		string? note,
		DateTimeOffset nowUtc)
	{
		ArgumentNullException.ThrowIfNull(stock);
		ArgumentOutOfRangeException.ThrowIfLessThan(itemId, 1L);
		ArgumentOutOfRangeException.ThrowIfNegativeOrZero(quantity);
		ArgumentOutOfRangeException.ThrowIfNegative(unitCostPiasters);
		BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
		var normalizedNote = EntryNote.Normalize(note);
		var cost = checked(quantity * unitCostPiasters);
		var stockAfter = new InventoryItem(stock.Quantity, stock.TotalCost);
		stockAfter.PurchaseAtTotal(quantity, cost);
		return new PurchaseEntry(
			itemId,
			WholeMilliseconds(nowUtc),
			quantity,
			PurchaseCurrency.Pound,
			null,
			null,
			null,
			unitCostPiasters,
			cost,
			normalizedNote,
			null,
			stockAfter);
	}

	/// <summary>
	/// The reversal that takes <paramref name="original" /> back: its quantity and total cost come off the stock. Refused when
	/// <paramref name="original" /> is itself a reversal, and <see cref="EntryAlreadyReversedException" /> when
	/// <paramref name="alreadyReversed" /> says it was already taken back.
	/// </summary>
	public static PurchaseEntry ComputeReversal(
		Purchase original,
		bool alreadyReversed,
		InventoryItem stock,
		string? note,
		DateTimeOffset nowUtc)
	{
		ArgumentNullException.ThrowIfNull(original);
		ArgumentNullException.ThrowIfNull(stock);
		// Only a take can be reversed; the reversal of a reversal is refused.
		if (original.ReversesId is not null)
			throw new InvalidOperationException("A reversal cannot itself be reversed.");
		// The caller decides whether a reversal already exists. The exception carries the
		// original's id.
		if (alreadyReversed)
			throw new EntryAlreadyReversedException(original.Id);
		BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
		var normalizedNote = EntryNote.Normalize(note);
		var stockAfter = new InventoryItem(stock.Quantity, stock.TotalCost);
		// A take's quantity and total are never negative, so these are its own figures.
		stockAfter.RemoveAtTotal(Math.Abs(original.Quantity), Math.Abs(original.TotalCost));
		// The reversal copies the currency and cost fields and negates the quantity and total. The
		// Purchase checks then hold just as they did for the original.
		return new PurchaseEntry(
			original.ItemId,
			WholeMilliseconds(nowUtc),
			-original.Quantity,
			original.Currency,
			original.UnitCostFils,
			original.PiastersPerDirham,
			original.DirhamRateId,
			original.UnitCostPiasters,
			-original.TotalCost,
			normalizedNote,
			original.Id,
			stockAfter);
	}

	/// <summary>
	/// The cost of one unit the last standing effective dirham take of an item was put in at, the actual recorded figure; null when
	/// none stands.
	/// </summary>
	public static long? LastDirhamUnitCostFils(IReadOnlyList<Purchase> purchasesOfItem)
	{
		// A take stops standing once any reversal in the list points at it. "Last" means the
		// highest id, whatever the list order or times.
		RequireOneItemList(purchasesOfItem);
		Purchase? last = null;
		foreach (var purchase in purchasesOfItem)
		{
			if (purchase.Currency == PurchaseCurrency.Dirham
				&& purchase.ReversesId is null
				&& !HasReversalInList(purchasesOfItem, purchase.Id)
				&& (last is null || purchase.Id > last.Id))
			{
				last = purchase;
			}
		}
		return last?.UnitCostFils;
	}

	/// <summary>The latest standing effective take of an item, null when none stands.</summary>
	public static Purchase? LastEffective(IReadOnlyList<Purchase> purchasesOfItem)
	{
		RequireOneItemList(purchasesOfItem);
		Purchase? last = null;
		foreach (var purchase in purchasesOfItem)
		{
			if (purchase.ReversesId is null
				&& !HasReversalInList(purchasesOfItem, purchase.Id)
				&& (last is null || purchase.Id > last.Id))
			{
				last = purchase;
			}
		}
		return last;
	}

	/// <summary>
	/// Refuses null elements, duplicate ids and purchases of different items. An empty list passes,
	/// and the callers then return null.
	/// </summary>
	private static void RequireOneItemList(IReadOnlyList<Purchase> purchasesOfItem, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(purchasesOfItem))] string? paramName = null)
	{
		ArgumentNullException.ThrowIfNull(purchasesOfItem);
		var ids = new HashSet<long>();
		long? itemId = null;
		foreach (var purchase in purchasesOfItem)
		{
			if (purchase is null)
				throw new ArgumentException("The list of purchases has a null element.", paramName);
			if (!ids.Add(purchase.Id))
				throw new ArgumentException("The list of purchases has a duplicate id.", paramName);
			if (itemId is null)
				itemId = purchase.ItemId;
			else if (purchase.ItemId != itemId.Value)
				throw new ArgumentException("The list of purchases holds more than one item.", paramName);
		}
	}

	private static bool HasReversalInList(IReadOnlyList<Purchase> purchases, long originalId)
	{
		foreach (var purchase in purchases)
			if (purchase.ReversesId == originalId)
				return true;
		return false;
	}

	/// <summary>
	/// Drops ticks below a millisecond in UTC and sets the offset to zero. UtcTicks is never
	/// negative, so this always rounds down.
	/// </summary>
	private static DateTimeOffset WholeMilliseconds(DateTimeOffset value) =>
		new(value.UtcTicks - value.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
}
