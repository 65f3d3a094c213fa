/*
 * Reduces the sale, expense, movement and payment rows that Cashbox.Position has already
 * range-checked into signed per-category totals. It also defines CashMovementEntry, the record
 * CashMovements computes for a new movement or a reversal.
 */
namespace Brimelor.Core;

/// <summary>
/// The positional net effect of a cash set on the cashbox, per category.
/// Each category is signed: a cashbox movement either raises or lowers the
/// balance, and the categories never collapse into one sum.
/// </summary>
internal readonly record struct CashEffects(
    long Sales,
    long Voids,
    long CashboxExpenses,
    long OwnerDeposits,
    long OwnerWithdrawals,
    long CustomerPayments = 0)
{
    internal static CashEffects Of(
        IReadOnlyList<SaleLedgerEntry> sales,
        IReadOnlyList<Expense> expenses,
        IReadOnlyList<CashMovement> movements,
        IReadOnlyList<CustomerPayment>? payments = null)
    {
        var customerPayments = 0L;
        // Null payments count as none. Only cash-method payments reach the cashbox; the rest are
        // skipped.
        foreach (var payment in payments ?? Array.Empty<CustomerPayment>())
        {
            if (payment.Method == PaymentMethod.Cash)
            {
                customerPayments = checked(customerPayments + payment.Amount);
            }
        }

        var saleTotal = 0L;
        var voidTotal = 0L;
        foreach (var entry in sales)
        {
            if (entry.PaymentMethod == PaymentMethod.Cash)
            {
                // SaleLedgerEntry forces a void's total to subtract to zero or less, so adding
                // voids lowers the balance. Non-cash sales and non-cash voids are ignored.
                if (entry.IsVoid)
                {
                    voidTotal = checked(voidTotal + entry.TotalAmount);
                }
                else
                {
                    saleTotal = checked(saleTotal + entry.TotalAmount);
                }
            }
        }

        var expenseTotal = 0L;
        foreach (var expense in expenses)
        {
            // Only expenses paid from the cashbox count here; expenses from any other source are
            // skipped.
            if (expense.Source == PaymentSource.Cashbox)
            {
                expenseTotal = checked(expenseTotal + expense.Amount);
            }
        }

        var deposits = 0L;
        var withdrawals = 0L;
        foreach (var movement in movements)
        {
            // Rows split by kind only, not by reversal. A deposit reversal keeps kind OwnerDeposit
            // with a negative amount, so deposit 1000 plus its reversal nets the deposit column to
            // 0. A withdrawal of -300 plus its +300 reversal likewise nets the withdrawal column
            // to 0.
            if (movement.Kind == CashMovementKind.OwnerDeposit)
            {
                deposits = checked(deposits + movement.Amount);
            }
            else
            {
                // CashMovement's constructor admits only the two kinds, so every row reaching this
                // branch is an owner withdrawal.
                withdrawals = checked(withdrawals + movement.Amount);
            }
        }

        // Negating the expense total lets every column be added straight into the expected
        // balance. All sums and the negation are checked, so they throw OverflowException instead
        // of wrapping.
        return new CashEffects(
            saleTotal, voidTotal, checked(-expenseTotal), deposits, withdrawals, customerPayments);
    }
}

/// <summary>The record of one cash movement, as the compute emits it.</summary>
public sealed class CashMovementEntry
{
    internal CashMovementEntry(
        DateTimeOffset createdAtUtc,
        CashMovementKind kind,
        long amount,
        string? note,
        long? reversesId)
    {
        CreatedAtUtc = createdAtUtc;
        Kind = kind;
        Amount = amount;
        Note = note;
        ReversesId = reversesId;
    }

    public DateTimeOffset CreatedAtUtc { get; }
    public CashMovementKind Kind { get; }
    public long Amount { get; }
    public string? Note { get; }
    public long? ReversesId { get; }
}
