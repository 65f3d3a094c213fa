namespace Brimelor.Core;

/// <summary>One recorded expense: an original, or a correcting reversal of an earlier original.</summary>
/// <remarks>
/// Two shapes, enforced here because the row is the fact: an original carries a
/// positive pound amount and no <see cref="ReversesId"/>; a reversal carries a
/// negative pound amount and the id of the original it undoes.
/// <see cref="ReversedById"/> links backwards. Amounts are supplied signed,
/// never inferred.
/// </remarks>
public sealed class Expense
{
    /// <param name="id">The stored id; at least one.</param>
    /// <param name="categoryId">The stored category the expense belongs to; at least one.</param>
    /// <param name="createdAtUtc">When recorded, in UTC; local dates are derived from it by <see cref="BusinessCalendar"/>.</param>
    /// <param name="amount">The pound amount: positive for an original, negative for a reversal; never zero.</param>
    /// <param name="source">Where the pounds came from.</param>
    /// <param name="amountFils">The dirham amount in fils; together with the rate, set for a dirham expense and null otherwise.</param>
    /// <param name="piastersPerDirham">The rate paid for the dirham, in piasters; set exactly when <paramref name="amountFils"/> is.</param>
    /// <param name="note">
    /// The normalised note, or null; normalised or rejected
    /// exactly as <see cref="EntryNote.Normalize"/> decides.
    /// </param>
    /// <param name="reversesId">For a reversal, the id of the original it nets against; at least one; otherwise null.</param>
    /// <param name="reversedById">The id of the reversal that undoes this entry, or null until it is reversed; at least one when set.</param>
    public Expense(
        long id,
        long categoryId,
        DateTimeOffset createdAtUtc,
        long amount,
        PaymentSource source,
        long? amountFils,
        long? piastersPerDirham,
        string? note,
        long? reversesId,
        long? reversedById)
    {
        // Both ids are range-checked before they are compared with the link ids below, so an id of
        // zero or less fails here and never reaches the self-reference checks.
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(categoryId, 1);
        CheckSource(source, nameof(source));
        if (reversesId is { } reversed)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(reversed, 1);
        }

        if (reversedById is { } superseding)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(superseding, 1);
        }

        BusinessCalendar.RequireUtc(createdAtUtc, nameof(createdAtUtc));
        // Ids below one were refused above, so an equal pair can only be a row naming itself.
        if (reversesId == id)
        {
            throw new ArgumentException("An expense cannot reverse itself.", nameof(reversesId));
        }

        if (reversedById == id)
        {
            throw new ArgumentException("An expense cannot be reversed by itself.", nameof(reversedById));
        }

        // A reversal never carries ReversedById, so a chain of corrections is one step deep:
        // original, then its single reversal.
        if (reversesId is not null && reversedById is not null)
        {
            throw new ArgumentException("A reversal cannot itself be reversed.", nameof(reversedById));
        }

        // Zero fails on both branches, so no shape accepts a zero amount.
        if (reversesId is not null ? amount >= 0 : amount <= 0)
        {
            throw new ArgumentException("The amount must be positive for an original and negative for a reversal.", nameof(amount));
        }

        if ((amountFils is null) != (piastersPerDirham is null))
        {
            throw new ArgumentException("Fils and rate must be both set or both null.", nameof(amountFils));
        }

        // Both fields are known set here, because the check above made them set or null together.
        if (amountFils is { } fils && piastersPerDirham is { } rate)
        {
            if (source != PaymentSource.Outside)
            {
                throw new ArgumentException("A dirham expense is always paid from outside the cashbox.", nameof(source));
            }

            if (rate <= 0)
            {
                throw new ArgumentException("The rate must be positive.", nameof(piastersPerDirham));
            }

            // Zero fils is refused outright. Otherwise the sign must agree with the pound amount,
            // so a reversal stores negative fils.
            if (fils == 0 || fils > 0 != amount > 0)
            {
                throw new ArgumentException("The fils must be non-zero with the same sign as the amount.", nameof(amountFils));
            }

            // Converts the magnitude and re-applies the sign, so a reversal passes exactly when
            // its original did, whatever the conversion does with negative input. The checked
            // negation throws on long.MinValue rather than wrapping.
            var magnitude = fils > 0 ? fils : checked(0 - fils);
            var expected = CurrencyConversion.FilsToPiasters(magnitude, rate);
            var signed = fils > 0 ? expected : -expected;
            if (amount != signed)
            {
                throw new ArgumentException(
                    "The amount is not the conversion of the fils at the rate.",
                    nameof(amount));
            }
        }

        // The note is checked last, so a row with both a bad amount and a bad note reports the
        // amount.
        EntryNote.RequireNormalized(note, nameof(note));
        Id = id;
        CategoryId = categoryId;
        CreatedAtUtc = createdAtUtc;
        Amount = amount;
        Source = source;
        AmountFils = amountFils;
        PiastersPerDirham = piastersPerDirham;
        Note = note;
        ReversesId = reversesId;
        ReversedById = reversedById;
    }

    /// <summary>The stored id; at least one.</summary>
    public long Id { get; }

    /// <summary>The stored category; at least one.</summary>
    public long CategoryId { get; }

    /// <summary>When recorded, in UTC; local dates are derived from it by <see cref="BusinessCalendar"/>.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>The pound amount: positive for an original, negative for a reversal; never zero.</summary>
    public long Amount { get; }

    /// <summary>Where the pounds came from.</summary>
    public PaymentSource Source { get; }

    /// <summary>The dirham amount in fils; together with <see cref="PiastersPerDirham"/>, set for a dirham expense and null otherwise.</summary>
    public long? AmountFils { get; }

    /// <summary>The rate paid for the dirham, in piasters; set exactly when <see cref="AmountFils"/> is.</summary>
    public long? PiastersPerDirham { get; }

    /// <summary>
    /// The normalised note, or null; normalised or rejected
    /// exactly as <see cref="EntryNote.Normalize"/> decides.
    /// </summary>
    public string? Note { get; }

    /// <summary>For a reversal, the id of the original it nets against; at least one; otherwise null.</summary>
    public long? ReversesId { get; }

    /// <summary>The id of the reversal that undoes this entry, or null until it is reversed; at least one when set.</summary>
    public long? ReversedById { get; }

    /// <summary>True for a reversal (negative amount, names the original); false for an original.</summary>
    public bool IsReversal => ReversesId is not null;

    /// <summary>True iff the original has a reversal.</summary>
    public bool IsReversed => ReversedById is not null;

    internal static void CheckSource(PaymentSource source, string paramName)
    {
        // A cast integer that names neither member is refused here, though the enum accepts it as
        // a value.
        if (source is not (PaymentSource.Cashbox or PaymentSource.Outside))
        {
            throw new ArgumentOutOfRangeException(paramName, source, "Undefined payment source.");
        }
    }
}
