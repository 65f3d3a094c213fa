namespace Brimelor.Core;

/// <summary>
/// A payment the customer made against what they owe, dated by the moment it is recorded.
/// </summary>
public sealed class CustomerPayment
{
    /// <summary>Two hundred characters: enough for why a payment came in the way it did.</summary>
    public const int MaxNoteLength = 200;

    public CustomerPayment(
        long id, long customerId, DateTimeOffset atUtc, long amount, PaymentMethod method, BankTransfer? transfer, string? note)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        // The id is checked first, then every payment rule through the request, then the
        // timestamp. Any failure throws before a field is set.
        var request = new CustomerPaymentRequest(customerId, amount, method, transfer, note);
        BusinessCalendar.RequireUtc(atUtc, nameof(atUtc));

        Id = id;
        // The fields come from the request, so Note holds the trimmed or null form, not the raw
        // argument.
        CustomerId = request.CustomerId;
        AtUtc = atUtc;
        Amount = request.Amount;
        Method = request.Method;
        Transfer = request.Transfer;
        Note = request.Note;
    }

    public long Id { get; }

    public long CustomerId { get; }

    public DateTimeOffset AtUtc { get; }

    /// <summary>Always positive: the sign of a payment against a debt is the fact that it is a payment.</summary>
    public long Amount { get; }

    public PaymentMethod Method { get; }

    public BankTransfer? Transfer { get; }

    public string? Note { get; }
}

/// <summary>
/// What a customer card's payment dialog records: a customer, a positive amount in a method the shop takes, the
/// transfer of a Bankak payment, and an optional note.
/// </summary>
public sealed class CustomerPaymentRequest
{
    public CustomerPaymentRequest(
        long customerId, long amount, PaymentMethod method, BankTransfer? transfer, string? note)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(customerId, 1);
        // The smallest payment is 1 piaster; zero is refused.
        ArgumentOutOfRangeException.ThrowIfLessThan(amount, 1);

        // A payment is cash or Bankak. PaymentMethod also holds Credit — the debt itself, not a way to pay one —
        // and a credit payment is refused the same way.
        if (method is not (PaymentMethod.Cash or PaymentMethod.Bank))
        {
            throw new ArgumentOutOfRangeException(nameof(method), method, "A payment is cash or Bankak.");
        }

        // Cash with a transfer throws, and Bankak without one throws. Only Bankak with a transfer,
        // or cash without one, passes.
        if ((method == PaymentMethod.Bank) != (transfer is not null))
        {
            throw new ArgumentException(
                "A Bankak payment needs its transaction number, and only a Bankak payment has one.",
                nameof(transfer));
        }

        // A note is a few words typed at the counter. Bounding it keeps an accidentally pasted price list out of a
        // ledger row.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // The limit applies after trimming, and exactly 200 characters passes.
        if (note?.Length is > CustomerPayment.MaxNoteLength)
        {
            throw new ArgumentException($"A note is at most {CustomerPayment.MaxNoteLength} characters.", nameof(note));
        }

        CustomerId = customerId;
        Amount = amount;
        Method = method;
        Transfer = transfer;
        Note = note;
    }

    public long CustomerId { get; }

    public long Amount { get; }

    public PaymentMethod Method { get; }

    public BankTransfer? Transfer { get; }

    public string? Note { get; }
}

/// <summary>
/// A payment larger than what the customer owes. Refused rather than clamped: the shopkeeper has to find out that
/// the two do not agree, not be quietly corrected into an amount they did not ask for.
/// </summary>
public sealed class PaymentExceedsBalanceException : InvalidOperationException
{
    /// <param name="balance">What the customer owed when the payment was refused.</param>
    /// <param name="amount">What they tried to pay.</param>
    public PaymentExceedsBalanceException(long balance, long amount)
        : base("The payment is larger than the customer's credit balance.")
    {
        // Both are kept so the caller can show the shopkeeper the two figures that disagree.
        Balance = balance;
        Amount = amount;
    }

    public long Balance { get; }

    public long Amount { get; }
}
