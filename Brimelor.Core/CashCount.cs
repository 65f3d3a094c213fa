/*
 * Holds a cashbox count in two shapes. CashCount is a validated, stored count whose Watermark and
 * Counted feed Cashbox.Position as the next period's start and opening balance. CashCountEntry is
 * the unvalidated record that Cashbox.Count builds from a position and a counted amount.
 */
namespace Brimelor.Core;

/// <summary>
/// One cashbox count (cashbox inventory), with no business-day field.
/// </summary>
public sealed class CashCount
{
    public CashCount(
        long id,
        DateTimeOffset countedAtUtc,
        long expected,
        long counted,
        long difference,
        CashWatermark watermark,
        string? note)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(counted);
        ArgumentNullException.ThrowIfNull(watermark);
        BusinessCalendar.RequireUtc(countedAtUtc, nameof(countedAtUtc));
        // Difference must equal counted minus expected exactly; for example, expected 500 and
        // counted 450 give -50. The subtraction is checked, so a pair that overflows throws
        // OverflowException instead of ArgumentException.
        if (difference != checked(counted - expected))
        {
            throw new ArgumentException("difference is not counted - expected.", nameof(difference));
        }
        EntryNote.RequireNormalized(note, nameof(note));

        Id = id;
        CountedAtUtc = countedAtUtc;
        // Expected is not range-checked and may be negative, because withdrawals and expenses
        // enter the expected total with a negative sign.
        Expected = expected;
        Counted = counted;
        Difference = difference;
        Watermark = watermark;
        Note = note;
    }

    public long Id { get; }
    public DateTimeOffset CountedAtUtc { get; }
    public long Expected { get; }
    public long Counted { get; }
    public long Difference { get; }
    public CashWatermark Watermark { get; }
    public string? Note { get; }
}

/// <summary>The record of one cashbox count, as the count computation emits it.</summary>
public sealed class CashCountEntry
{
    /// <summary>
    /// No checks run here: Cashbox.Count has already checked the counted amount and the time,
    /// normalized the note and computed the difference before it calls this constructor.
    /// </summary>
    internal CashCountEntry(
        DateTimeOffset countedAtUtc,
        long expected,
        long counted,
        long difference,
        CashWatermark watermark,
        string? note)
    {
        CountedAtUtc = countedAtUtc;
        Expected = expected;
        Counted = counted;
        Difference = difference;
        Watermark = watermark;
        Note = note;
    }

    public DateTimeOffset CountedAtUtc { get; }
    public long Expected { get; }
    public long Counted { get; }
    public long Difference { get; }
    public CashWatermark Watermark { get; }
    public string? Note { get; }
}
