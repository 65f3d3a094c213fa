namespace Brimelor.Core;

/// <summary>
/// The read watermark: the largest entry id, per
/// category — invoices, voids, cashbox expenses, cash movements and customer
/// payments each have their own id sequence.
/// </summary>
public sealed class CashWatermark
{
    /// <summary>
    /// Zero in any column means that category has no rows yet. Position compares columns one by
    /// one, so none may move backward between counts.
    /// </summary>
    public CashWatermark(long lastInvoiceId, long lastVoidId, long lastExpenseId, long lastMovementId, long lastPaymentId = 0)
    {
        // Payment column: 0 when the store has no payment rows; a
        // four-argument caller keeps its exact constructor.
        ArgumentOutOfRangeException.ThrowIfNegative(lastPaymentId);
        LastPaymentId = lastPaymentId;
        // Ids are never negative, so 0 always lies below the first real id.
        ArgumentOutOfRangeException.ThrowIfNegative(lastInvoiceId);
        ArgumentOutOfRangeException.ThrowIfNegative(lastVoidId);
        ArgumentOutOfRangeException.ThrowIfNegative(lastExpenseId);
        ArgumentOutOfRangeException.ThrowIfNegative(lastMovementId);
        LastInvoiceId = lastInvoiceId;
        LastVoidId = lastVoidId;
        LastExpenseId = lastExpenseId;
        LastMovementId = lastMovementId;
    }

    public long LastPaymentId { get; }

    public long LastInvoiceId { get; }

    public long LastVoidId { get; }

    public long LastExpenseId { get; }

    public long LastMovementId { get; }

    /// <summary>The empty store's watermark — no ledger rows, comparable everywhere.</summary>
    public static CashWatermark Zero { get; } = new(0, 0, 0, 0);
}
