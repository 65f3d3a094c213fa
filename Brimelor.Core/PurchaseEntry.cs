/*
 * Carries one purchase, ready to be recorded, from the rules in Purchases to the writer.
 * Purchases.InDirhams, InPounds and ComputeReversal check and normalize every value, and cut the
 * time to whole milliseconds, before they call the internal constructor.
 */
namespace Brimelor.Core;

/// <summary>One purchase the writer is about to record, <see cref="Purchase" /> without its database id.</summary>
public sealed class PurchaseEntry
{
	/// <summary>
	/// Stores its arguments without checking them, so only those factories should build it.
	/// </summary>
	internal PurchaseEntry(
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
		long? reversesId,
		InventoryItem stockAfter)
	{
		ItemId = itemId;
		CreatedAtUtc = createdAtUtc;
		Quantity = quantity;
		Currency = currency;
		UnitCostFils = unitCostFils;
		PiastersPerDirham = piastersPerDirham;
		DirhamRateId = dirhamRateId;
		UnitCostPiasters = unitCostPiasters;
		TotalCost = totalCost;
		Note = note;
		ReversesId = reversesId;
		// The factories build this as a new InventoryItem, so the caller's stock object is left
		// unchanged.
		StockAfter = stockAfter;
	}

	public long ItemId { get; }

	public DateTimeOffset CreatedAtUtc { get; }

	/// <summary>
	/// Negative on a reversal, where ComputeReversal negates the original's quantity and total
	/// cost.
	/// </summary>
	public long Quantity { get; }

	public PurchaseCurrency Currency { get; }

	public long? UnitCostFils { get; }

	public long? PiastersPerDirham { get; }

	public long? DirhamRateId { get; }

	public long? UnitCostPiasters { get; }

	public long TotalCost { get; }

	public string Note { get; }

	public long? ReversesId { get; }

	/// <summary>The stock the item holds once this purchase is applied.</summary>
	public InventoryItem StockAfter { get; }
}
