namespace Brimelor.Core;

/// <summary>The Bankak transaction proof an invoice rests on.</summary>
/// <remarks>
/// The number is what makes a Bankak invoice verifiable by hand after the fact,
/// against the bank itself; the amount is what the customer actually transferred
/// when that differs from the invoice's total.
/// </remarks>
public sealed class BankTransfer
{
    /// <summary>The shortest normalised Bankak transaction number an invoice may carry.</summary>
    public const int MinTransactionNumberLength = 4;

    /// <summary>The longest normalised Bankak transaction number an invoice may carry.</summary>
    public const int MaxTransactionNumberLength = 64;

    /// <summary>
    /// The one path that builds proof, enforcing a normalised number of ASCII
    /// letters, digits and '-' only, of <see cref="MinTransactionNumberLength"/>
    /// to <see cref="MaxTransactionNumberLength"/> characters, and, where set, a
    /// positive amount transferred.
    /// </summary>
    /// <param name="transactionNumber">The Bankak transaction id; must normalise to four to 64 ASCII letters, digits and '-'.</param>
    /// <param name="transferredAmount">The amount the customer transferred, in piasters; null when it matches the invoice's total; at least one.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="transactionNumber"/> is null.</exception>
    /// <exception cref="ArgumentException">When it does not normalise to four to 64 characters of ASCII letters, digits and '-'.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// When <paramref name="transferredAmount"/> is non-null and less than one.
    /// </exception>
    public BankTransfer(string transactionNumber, long? transferredAmount)
    {
        ArgumentNullException.ThrowIfNull(transactionNumber);
        // The trimmed form is both measured and stored. Case is kept as given.
        transactionNumber = transactionNumber.Trim();
        if (transactionNumber.Length is < MinTransactionNumberLength or > MaxTransactionNumberLength)
        {
            throw new ArgumentException(
                $"A Bankak transaction id is {MinTransactionNumberLength} to {MaxTransactionNumberLength} characters.",
                nameof(transactionNumber));
        }

        foreach (var ch in transactionNumber)
        {
            // char.IsAsciiLetterOrDigit refuses non-ASCII digits and letters, and any interior
            // whitespace.
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
            {
                throw new ArgumentException(
                    "A Bankak transaction id has only ASCII letters, digits and '-'.",
                    nameof(transactionNumber));
            }
        }

        // Null means the transfer matched the invoice total, so zero is never a valid explicit
        // amount.
        if (transferredAmount is { } amount)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(amount, 1);
        }

        TransactionNumber = transactionNumber;
        TransferredAmount = transferredAmount;
    }

    /// <summary>The normalised Bankak transaction number; four to 64 ASCII letters, digits and '-'.</summary>
    public string TransactionNumber { get; }

    /// <summary>The amount the customer transferred, in piasters, when it differs from the invoice's total; null when it matches. At least one where set.</summary>
    public long? TransferredAmount { get; }
}

/// <summary>
/// The same Bankak transaction id is already recorded on another invoice: one
/// transaction cannot back two invoices.
/// </summary>
public sealed class DuplicateBankTransferException : InvalidOperationException
{
    /// <param name="transactionNumber">The normalised Bankak transaction id already recorded elsewhere.</param>
    public DuplicateBankTransferException(string transactionNumber)
        : base("This Bankak transaction id is already recorded on another invoice.")
    {
        // The message leaves the number out, so TransactionNumber is the only place it is carried.
        TransactionNumber = transactionNumber;
    }

    /// <summary>The normalised Bankak transaction id already recorded elsewhere.</summary>
    public string TransactionNumber { get; }
}
