namespace Brimelor.Core;

/// <summary>
/// The cashbox position on one watermark: the last count's counted amount plus
/// the signed effect of everything settled since, per category (the ranges are
/// independent per-column counts, and a count record carries no business-day
/// field).
/// </summary>
public sealed class CashPosition
{
    /// <summary>
    /// Built only by Cashbox.Position. Expected equals Opening plus all six signed categories.
    /// </summary>
    internal CashPosition(
        CashWatermark from,
        CashWatermark upTo,
        long opening,
        long sales,
        long voids,
        long cashboxExpenses,
        long ownerDeposits,
        long ownerWithdrawals,
        long expected,
        long customerPayments = 0)
    {
        From = from;
        UpTo = upTo;
        Opening = opening;
        Sales = sales;
        Voids = voids;
        CashboxExpenses = cashboxExpenses;
        OwnerDeposits = ownerDeposits;
        OwnerWithdrawals = ownerWithdrawals;
        CustomerPayments = customerPayments;
        // A zero in CustomerPayments covers both a call made without payments and payments that
        // contained no cash.
        Expected = expected;
    }

    public CashWatermark From { get; }
    public CashWatermark UpTo { get; }
    public long Opening { get; }
    public long Sales { get; }
    public long Voids { get; }
    public long CashboxExpenses { get; }
    public long OwnerDeposits { get; }
    public long OwnerWithdrawals { get; }
    public long CustomerPayments { get; }
    public long Expected { get; }
}
