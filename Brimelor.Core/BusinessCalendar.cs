namespace Brimelor.Core;

/// <summary>
/// The owner's 24-hour fixed calendar: the business day of a UTC instant is
/// floor((utcTicks + 72,000,000,000) / 864,000,000,000) as an exact day
/// number — a pure function of the instant, with no zone, no leap
/// anomalies and no DST. A day is thereby "24 hours starting at 00:00
/// local"; a month is the sum of its days.
/// </summary>
public static class BusinessCalendar
{
    /// <summary>
    /// Two hours is 72,000,000,000 ticks; it is added to a UTC instant to get the local wall-clock
    /// day, and subtracted from a local midnight to get its UTC start.
    /// </summary>
    private static readonly long OffsetTicks = TimeSpan.TicksPerHour * 2;  // Khartoum = UTC+2.
    private static readonly long MaxTicks = DateTime.MaxValue.Ticks;

    public static TimeSpan KhartoumOffset { get; } = new(OffsetTicks);

    /// <summary>
    /// The business day of a UTC instant: what the UTC+2 wall clock reads.
    /// Throws for an instant whose business day is after
    /// <see cref="DateOnly.MaxValue"/>.
    /// </summary>
    public static DateOnly DayOf(DateTimeOffset utc)
    {
        RequireUtc(utc, nameof(utc));
        var utcTicks = utc.UtcTicks;
        // Written as a subtraction so the comparison itself cannot overflow. Past this bound the
        // day number would be one beyond DateOnly.MaxValue.
        if (utcTicks > MaxTicks - OffsetTicks)
        {
            throw new ArgumentOutOfRangeException(
                nameof(utc), "The business day of this time is after the last representable date.");
        }

        // UTC ticks are never negative, so integer division floors. For example, 22:30 UTC plus
        // two hours is 00:30, so the instant falls on the next business day.
        var dayNumber = (int)((utcTicks + OffsetTicks) / TimeSpan.TicksPerDay);
        return DateOnly.FromDayNumber(dayNumber);
    }

    /// <summary>
    /// One business day as the half-open instant range [its local midnight,
    /// the next local midnight).
    /// </summary>
    public static BusinessPeriod Day(DateOnly day) => Period(day, 1, nameof(day));

    /// <summary>
    /// One calendar month as the instant range of its business days. A month
    /// that starts before the first representable instant or ends after the
    /// last, and a year outside 1..9999, are out of range.
    /// </summary>
    public static BusinessPeriod Month(int year, int month)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(year, 1, nameof(year));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(year, 9999, nameof(year));
        ArgumentOutOfRangeException.ThrowIfLessThan(month, 1, nameof(month));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12, nameof(month));
        // DaysInMonth accounts for leap years, so February 2024 gives 29 days. An out-of-range
        // month reports the year as the parameter.
        return Period(new DateOnly(year, month, 1), DateTime.DaysInMonth(year, month), nameof(year));
    }

    internal static void RequireUtc(DateTimeOffset value, string paramName)
    {
        // An instant given with any other offset is rejected rather than converted, even when it
        // names the same moment.
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Time must be in UTC (offset 0).", paramName);
        }
    }

    private static BusinessPeriod Period(DateOnly firstDay, int dayCount, string paramName)
    {
        // Local midnight of the day is the UTC start minus two hours. For day number 0 this is
        // negative, so DateOnly.MinValue is rejected.
        long firstTicks = checked(firstDay.DayNumber * TimeSpan.TicksPerDay - OffsetTicks);
        if (firstTicks < 0)
        {
            throw new ArgumentOutOfRangeException(
                paramName, "The period starts before the first representable time.");
        }

        // The end is exclusive: it is the next local midnight after the last day, and no instant
        // on that midnight belongs to the period.
        long endTicks = checked(firstTicks + dayCount * TimeSpan.TicksPerDay);
        if (endTicks > MaxTicks)
        {
            throw new ArgumentOutOfRangeException(
                paramName, "The period ends after the last representable time.");
        }

        return new BusinessPeriod(
            firstDay,
            firstDay.AddDays(dayCount - 1),
            dayCount,
            new DateTimeOffset(firstTicks, TimeSpan.Zero),
            new DateTimeOffset(endTicks, TimeSpan.Zero));
    }
}

/// <summary>
/// A business period — the time a business day or month covers, named with
/// its business-day extent and given as the half-open instant range
/// [<see cref="StartUtc"/>, <see cref="EndUtc"/>). Contains x ⇔
/// Start ≤ x &lt; End.
/// </summary>
public sealed class BusinessPeriod
{
    internal BusinessPeriod(
        DateOnly firstDay, DateOnly lastDay, int dayCount,
        DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        FirstDay = firstDay;
        LastDay = lastDay;
        DayCount = dayCount;
        StartUtc = startUtc;
        EndUtc = endUtc;
    }

    public DateOnly FirstDay { get; }
    public DateOnly LastDay { get; }
    public int DayCount { get; }
    public DateTimeOffset StartUtc { get; }
    public DateTimeOffset EndUtc { get; }

    public bool Contains(DateTimeOffset utc)
    {
        BusinessCalendar.RequireUtc(utc, nameof(utc));
        // Half-open, so consecutive days and months share a boundary without overlapping.
        return utc.UtcTicks >= StartUtc.UtcTicks && utc.UtcTicks < EndUtc.UtcTicks;
    }
}
