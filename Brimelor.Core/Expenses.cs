namespace Brimelor.Core;

/// <summary>The resolved, signed meaning of one expense: a positive original or a negative reversal.</summary>
/// <remarks>
/// <see cref="Expenses.Compute"/> produces an original (positive amount, no
/// <see cref="ReversesId"/>); <see cref="Expenses.ComputeReversal"/> produces
/// the signed twin from a stored <see cref="Expense"/>.
/// </remarks>
public sealed class ExpenseEntry
{
    /// <param name="categoryId">The category the expense is booked against.</param>
    /// <param name="createdAtUtc">The business clock's now, in UTC; local dates are derived by <see cref="BusinessCalendar"/>.</param>
    /// <param name="amount">The signed pound amount.</param>
    /// <param name="source">Where the pounds come from.</param>
    /// <param name="amountFils">The signed dirham amount in fils; null for a pound-only expense.</param>
    /// <param name="piastersPerDirham">The rate in piasters; set exactly when <paramref name="amountFils"/> is.</param>
    /// <param name="note">The normalised note, or null.</param>
    /// <param name="reversesId">For a reversal, the id of the original; null on an original.</param>
    internal ExpenseEntry(
        long categoryId,
        DateTimeOffset createdAtUtc,
        long amount,
        PaymentSource source,
        long? amountFils,
        long? piastersPerDirham,
        string? note,
        long? reversesId)
    {
        // Nothing is checked here. Compute and ComputeReversal validate every field before they
        // build an entry.
        CategoryId = categoryId;
        CreatedAtUtc = createdAtUtc;
        Amount = amount;
        Source = source;
        AmountFils = amountFils;
        PiastersPerDirham = piastersPerDirham;
        Note = note;
        ReversesId = reversesId;
    }

    /// <summary>The category the expense is booked against.</summary>
    public long CategoryId { get; }

    /// <summary>The business clock's now, in UTC; local dates are derived by <see cref="BusinessCalendar"/>.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>The signed pound amount: positive for an original, negative for a reversal.</summary>
    public long Amount { get; }

    /// <summary>Where the pounds come from.</summary>
    public PaymentSource Source { get; }

    /// <summary>The signed dirham amount in fils; null for a pound-only expense.</summary>
    public long? AmountFils { get; }

    /// <summary>The rate in piasters; set exactly when <see cref="AmountFils"/> is.</summary>
    public long? PiastersPerDirham { get; }

    /// <summary>The normalised note, or null; normalised or rejected exactly as <see cref="EntryNote.Normalize"/> decides.</summary>
    public string? Note { get; }

    /// <summary>For a reversal, the id of the original it nets against; null on an original.</summary>
    public long? ReversesId { get; }
}

/// <summary>One expense as the caller wants it recorded; <see cref="Expenses.Compute"/> resolves it.</summary>
/// <remarks>
/// Exactly one of <see cref="Amount"/> and <see cref="AmountFils"/> is set. A pound
/// request names the source the pounds come from; a dirham request is taken from
/// outside the cashbox, always, and carries the rate paid per dirham. Write one
/// through <see cref="InPounds"/> and <see cref="InDirhams"/>, which normalise the
/// note and check the shape.
/// </remarks>
public sealed class ExpenseRequest
{
    /// <summary>
    /// Only InPounds and InDirhams call this, so exactly one of Amount and AmountFils is ever set.
    /// </summary>
    private ExpenseRequest(
        long categoryId,
        PaymentSource source,
        long? amount,
        long? amountFils,
        long? piastersPerDirham,
        string? note)
    {
        CategoryId = categoryId;
        Source = source;
        Amount = amount;
        AmountFils = amountFils;
        PiastersPerDirham = piastersPerDirham;
        Note = note;
    }

    /// <summary>A pound expense, paid from the stated source.</summary>
    /// <param name="categoryId">The category the expense is booked against; at least one.</param>
    /// <param name="amount">The positive pound amount.</param>
    /// <param name="source">Where the pounds come from.</param>
    /// <param name="note">The raw note; normalised before it is kept.</param>
    /// <returns>The request, with the note normalised to null or its normalised form.</returns>
    public static ExpenseRequest InPounds(long categoryId, long amount, PaymentSource source, string? note)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(categoryId, 1);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amount);
        Expense.CheckSource(source, nameof(source));
        // The note is normalised after the numeric checks, so a request with both a bad amount and
        // an overlong note reports the amount.
        var filtered = EntryNote.Normalize(note);
        return new(categoryId, source, amount, null, null, filtered);
    }

    /// <summary>
    /// A dirham expense, always paid from outside the cashbox.
    /// </summary>
    /// <param name="categoryId">The category the expense is booked against; at least one.</param>
    /// <param name="amountFils">The positive dirham amount in fils.</param>
    /// <param name="piastersPerDirham">The positive rate paid per dirham, in piasters.</param>
    /// <param name="note">The raw note; normalised before it is kept.</param>
    /// <returns>The request, with the note normalised to null or its normalised form.</returns>
    public static ExpenseRequest InDirhams(long categoryId, long amountFils, long piastersPerDirham, string? note)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(categoryId, 1);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountFils);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(piastersPerDirham);
        var filtered = EntryNote.Normalize(note);
        // The source is fixed to Outside, matching the rule Expense enforces on every dirham row.
        return new(categoryId, PaymentSource.Outside, null, amountFils, piastersPerDirham, filtered);
    }

    /// <summary>The category the expense is booked against; at least one.</summary>
    public long CategoryId { get; }

    /// <summary>For a pound request, where the pounds come from; <see cref="PaymentSource.Outside"/> for a dirham.</summary>
    public PaymentSource Source { get; }

    /// <summary>Set for a pound request: the positive pound amount; null otherwise.</summary>
    public long? Amount { get; }

    /// <summary>Set for a dirham request: the positive dirham amount in fils; null otherwise.</summary>
    public long? AmountFils { get; }

    /// <summary>Set for a dirham request: the positive rate in piasters; null otherwise.</summary>
    public long? PiastersPerDirham { get; }

    /// <summary>The normalised note, or null; normalised or rejected exactly as <see cref="EntryNote.Normalize"/> decides.</summary>
    public string? Note { get; }
}

/// <summary>Resolves expense requests and reversals into signed entries; writes no table at all.</summary>
/// <remarks>
/// An expense reads no stock level: the request is a fact about the world,
/// validated once here. A reversal is given the stored <see cref="Expense"/>
/// itself rather than an id.
/// </remarks>
public static class Expenses
{
    /// <summary>
    /// Resolves a request into a positive original; a dirham request is converted
    /// to pounds at its own rate.
    /// </summary>
    /// <param name="request">The expense as the caller wants it recorded.</param>
    /// <param name="category">The request's own category, resolved by id.</param>
    /// <param name="nowUtc">The business clock's now, in UTC; local dates are derived by <see cref="BusinessCalendar"/>.</param>
    /// <returns>The resolved, signed meaning: a positive original.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="request"/> or <paramref name="category"/> is null.</exception>
    /// <exception cref="ArgumentException">When <paramref name="category"/> is not <paramref name="request"/>'s own.</exception>
    /// <exception cref="InvalidOperationException">When the category is archived and accepts no new expense.</exception>
    /// <exception cref="ArgumentOutOfRangeException">When the dirham amount rounds to zero piasters at the stated rate.</exception>
    public static ExpenseEntry Compute(ExpenseRequest request, ExpenseCategory category, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(category);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        // A category resolved for another id is refused rather than booked against, and its
        // archive flag is not consulted.
        if (category.Id != request.CategoryId)
        {
            throw new ArgumentException(
                $"Category {category.Id} was given for a request in category {request.CategoryId}.",
                nameof(category));
        }

        // Only new originals meet this check. ComputeReversal takes no category, so an expense in
        // a category archived later can still be reversed.
        if (category.IsArchived)
        {
            throw new InvalidOperationException(
                $"Category {category.Id} is archived and accepts no new expense.");
        }

        // The dirham path converts at the request's own rate. A zero result is refused because a
        // stored expense never has a zero amount. On the pound path Amount is always set, so the
        // null-forgiving access holds.
        var amount = request.AmountFils is { } fils && request.PiastersPerDirham is { } rate
            ? (CurrencyConversion.FilsToPiasters(fils, rate) is var piasters && piasters != 0
                ? piasters
                : throw new ArgumentOutOfRangeException(
                    nameof(request),
                    "The dirham amount rounds to 0 piasters at this rate."))
            : request.Amount!.Value;
        // An original never names a reversal target; ReversesId is null.
        return new(
            request.CategoryId,
            nowUtc,
            amount,
            request.Source,
            request.AmountFils,
            request.PiastersPerDirham,
            request.Note,
            reversesId: null);
    }

    /// <summary>Builds the reversal of a stored original: negated pounds, negated fils when set.</summary>
    /// <param name="original">The stored original to reverse; must not itself be a reversal, nor already reversed.</param>
    /// <param name="note">The reversal's own note; null is allowed and states nothing.</param>
    /// <param name="nowUtc">The business clock's now, in UTC; local dates are derived by <see cref="BusinessCalendar"/>.</param>
    /// <returns>The resolved, signed reversal: negative pounds, negated fils, naming the original.</returns>
    /// <exception cref="ArgumentNullException">When <paramref name="original"/> is null.</exception>
    /// <exception cref="InvalidOperationException">When <paramref name="original"/> is itself a reversal.</exception>
    /// <exception cref="EntryAlreadyReversedException">When <paramref name="original"/> already has a reversal.</exception>
    public static ExpenseEntry ComputeReversal(Expense original, string? note, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(original);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        // The note is normalised before the state checks, so an overlong note throws
        // ArgumentException even for an original that could not be reversed anyway.
        var filtered = EntryNote.Normalize(note);
        // Both refusals are InvalidOperationException. A handler catching that base type gets
        // EntryAlreadyReversedException too, so catch the narrower one first.
        if (original.IsReversal)
        {
            throw new InvalidOperationException(
                $"Expense {original.Id} is a reversal and cannot be reversed.");
        }

        if (original.IsReversed)
        {
            throw new EntryAlreadyReversedException(original.Id);
        }

        // Source and rate are copied and only the signs flip, so the reversal nets to zero against
        // its original. For example, 1,250 with 3,000 fils becomes -1,250 with -3,000 fils at the
        // same rate. The checked negations throw rather than wrap.
        return new(
            original.CategoryId,
            nowUtc,
            checked(0 - original.Amount),
            original.Source,
            original.AmountFils is { } fils ? checked(0 - fils) : null,
            original.PiastersPerDirham,
            filtered,
            original.Id);
    }
}
