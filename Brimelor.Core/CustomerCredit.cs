namespace Brimelor.Core;

/// <summary>
/// A customer's credit balance: what they owe the shop right now, in piasters.
///
/// It is never stored: the balance is the sum of the credit sale rows' amounts with their own signs, less the
/// payments made against them.
/// </summary>
public static class CustomerCredit
{
    /// <summary>The sum of the credit sale rows' amounts, each with its own sign.</summary>
    public static long Balance(IReadOnlyList<SaleLedgerEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var owed = 0L;
        foreach (var entry in entries)
        {
            // One null or non-credit row rejects the whole list. Callers must pass only credit
            // rows.
            if (entry is null || entry.PaymentMethod is not PaymentMethod.Credit)
            {
                throw new ArgumentException("Only credit sales and their voids make a credit balance.", nameof(entries));
            }

            // Each row is added with its own sign, so a void needs no special case here.
            owed = checked(owed + entry.TotalAmount);
        }

        return owed;
    }

    /// <summary>The balance after the given amount is paid against it.</summary>
    public static long After(long balance, long amount) => checked(balance - amount);

    /// <summary>The whole picture: the credit sales, minus every payment. This is the balance the screen shows.</summary>
    public static long Balance(
        IReadOnlyList<SaleLedgerEntry> entries,
        IReadOnlyList<CustomerPayment> payments)
    {
        // Payments are checked for null before the entries.
        ArgumentNullException.ThrowIfNull(payments);

        var owed = Balance(entries);
        foreach (var payment in payments)
        {
            if (payment is null)
            {
                throw new ArgumentException("Payments must not contain null.", nameof(payments));
            }

            // There is no clamp here: payments beyond the sales leave a negative result.
            owed = checked(owed - payment.Amount);
        }

        return owed;
    }
}

/// <summary>A credit sale needs somebody that can pay it, and none was chosen.</summary>
public sealed class CustomerRequiredException : InvalidOperationException
{
    public CustomerRequiredException()
        : base("A credit sale needs a registered customer.")
    {
    }
}
