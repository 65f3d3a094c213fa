namespace Brimelor.Core;

/// <summary>
/// The cashbox position since the last count and the count record a counted
/// amount produces.
/// </summary>
public static class Cashbox
{
    /// <summary>
    /// The cashbox position on the given watermark: the last count's
    /// counted amount (or zero when uncounted) plus every cashbox cash row
    /// with an entry id in (last counted watermark, <paramref name="upTo"/>].
    /// </summary>
    public static CashPosition Position(
        CashCount? lastCount,
        CashWatermark upTo,
        IReadOnlyList<SaleLedgerEntry> sales,
        IReadOnlyList<Expense> expenses,
        IReadOnlyList<CashMovement> movements,
        IReadOnlyList<CustomerPayment>? payments = null)
    {
        // The customer payments are optional: absent means none, so a caller
        // without them computes exactly as before.
        payments ??= Array.Empty<CustomerPayment>();
        ArgumentNullException.ThrowIfNull(upTo);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(movements);

        // With no last count, every column starts from zero and the opening balance is zero, so
        // the whole ledger is summed.
        var from = lastCount?.Watermark ?? CashWatermark.Zero;
        // Each column is compared on its own, and any single column moving backward rejects the
        // call.
        if (upTo.LastInvoiceId < from.LastInvoiceId
            || upTo.LastVoidId < from.LastVoidId
            || upTo.LastExpenseId < from.LastExpenseId
            || upTo.LastMovementId < from.LastMovementId
            || upTo.LastPaymentId < from.LastPaymentId)
        {
            throw new ArgumentException(
                "The new watermark is below the last count's watermark.", nameof(upTo));
        }

        // Defensive per-column range enforcement:
        // only rows above its own counted column enter the period.
        var seenInvoices = new HashSet<long>();
        var seenVoids = new HashSet<long>();
        // Every list is checked for nulls, range and duplicates before CashEffects reads it,
        // because CashEffects dereferences rows without checking.
        foreach (var entry in sales)
        {
            if (entry is null)
            {
                throw new ArgumentException("Sales must not contain null.", nameof(sales));
            }
            // Voids and invoices have separate id columns and separate seen sets, so invoice 5 and
            // void 5 may both appear.
            if (entry.IsVoid)
            {
                RequireInRange(entry.Id, from.LastVoidId, upTo.LastVoidId, seenVoids, "Void", nameof(sales));
            }
            else
            {
                RequireInRange(
                    entry.Id, from.LastInvoiceId, upTo.LastInvoiceId, seenInvoices, "Invoice", nameof(sales));
            }
        }

        var seenExpenses = new HashSet<long>();
        foreach (var entry in expenses)
        {
            if (entry is null)
            {
                throw new ArgumentException("Expenses must not contain null.", nameof(expenses));
            }
            RequireInRange(entry.Id, from.LastExpenseId, upTo.LastExpenseId, seenExpenses, "Expense", nameof(expenses));
        }

        var seenMovements = new HashSet<long>();
        foreach (var entry in movements)
        {
            if (entry is null)
            {
                throw new ArgumentException("Movements must not contain null.", nameof(movements));
            }
            RequireInRange(entry.Id, from.LastMovementId, upTo.LastMovementId, seenMovements, "Movement", nameof(movements));
        }

        var seenPayments = new HashSet<long>();
        foreach (var entry in payments)
        {
            if (entry is null)
            {
                throw new ArgumentException("Payments must not contain null.", nameof(payments));
            }
            RequireInRange(entry.Id, from.LastPaymentId, upTo.LastPaymentId, seenPayments, "Payment", nameof(payments));
        }

        // CashEffects never sees null payments: a missing list was replaced with an empty array
        // above.
        var effects = CashEffects.Of(sales, expenses, movements, payments);
        var opening = lastCount?.Counted ?? 0L;
        // Every category already carries its sign, so a plain sum gives the balance. For example,
        // opening 1000, sales 500, voids -100, expenses -50 and withdrawals -200 give 1150.
        // Overflow throws rather than wrapping.
        var expected = checked(
            opening + effects.Sales + effects.Voids + effects.CashboxExpenses +
            effects.OwnerDeposits + effects.OwnerWithdrawals + effects.CustomerPayments);
        return new CashPosition(
            from, upTo, opening, effects.Sales, effects.Voids, effects.CashboxExpenses,
            effects.OwnerDeposits, effects.OwnerWithdrawals, expected, effects.CustomerPayments);
    }

    /// <summary>
    /// Read-only: the cashbox count record the given counted amount produces
    /// (the record no longer carries a business day).
    /// </summary>
    public static CashCountEntry Count(CashPosition position, long counted, string? note, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(position);
        // Zero is a valid count. Expected itself may be negative.
        ArgumentOutOfRangeException.ThrowIfNegative(counted);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        var normalizedNote = EntryNote.Normalize(note);
        // Checked: difference = counted - expected is a stored quantity —
        // an unchecked overflow would corrupt change detection.
        var difference = checked(counted - position.Expected);
        // The count record takes the position's upper watermark, so the next Position starts
        // exactly where this one ended.
        return new CashCountEntry(nowUtc, position.Expected, counted, difference, position.UpTo, normalizedNote);
    }

    private static void RequireInRange(
        long id, long after, long upTo, HashSet<long> seen, string kind, string paramName)
    {
        // The range is (after, upTo]: an id equal to the last counted watermark was already
        // included in the previous count.
        if (id <= after || id > upTo)
        {
            throw new ArgumentException($"{kind} {id} is outside the watermark range ({after}, {upTo}].", paramName);
        }
        // A repeated id would be added twice to the expected balance.
        if (!seen.Add(id))
        {
            throw new ArgumentException($"{kind} {id} appears more than once.", paramName);
        }
    }
}
