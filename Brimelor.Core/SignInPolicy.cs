namespace Brimelor.Core;

/// <summary>
/// The failure counter and lock an account has after a wrong login.
/// </summary>
public sealed record SignInFailure(int FailedAttempts, DateTimeOffset? LockedUntilUtc);

public static class SignInPolicy
{
    public const int MaxFailedAttempts = 5;

    /// <summary>
    /// How long a lock stands once <see cref="MaxFailedAttempts"/> wrong logins
    /// have been made.
    /// </summary>
    public static TimeSpan LockoutDuration { get; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Whether a lock still stands. A lock ends at exactly its end time, and one
    /// tick before that it still stands.
    /// </summary>
    public static bool IsLocked(DateTimeOffset? lockedUntilUtc, DateTimeOffset nowUtc)
    {
        // nowUtc is checked even when there is no lock, so a non-UTC time fails on every call and
        // not only for a locked account.
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        if (!lockedUntilUtc.HasValue) return false;

        var until = lockedUntilUtc.GetValueOrDefault();
        BusinessCalendar.RequireUtc(until, nameof(lockedUntilUtc));
        // Strictly before: at exactly the end time the lock has ended.
        return nowUtc < until;
    }

    /// <summary>
    /// The counter after one more wrong password, given the counter BEFORE it.
    /// 
    /// The first four failures only count: the fifth starts a lock of exactly
    /// <see cref="LockoutDuration"/> from <paramref name="nowUtc"/> and resets the
    /// counter to zero.
    /// </summary>
    public static SignInFailure AfterFailure(int failedAttempts, DateTimeOffset nowUtc)
    {
        // The accepted counter is 0 to 4. It never holds 5, because the fifth failure resets it to
        // zero.
        ArgumentOutOfRangeException.ThrowIfNegative(failedAttempts);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(failedAttempts, MaxFailedAttempts - 1);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));

        if (failedAttempts < SignInPolicy.MaxFailedAttempts - 1)
        {
            return new SignInFailure(failedAttempts + 1, null);
        }

        // Truncated to whole milliseconds.
        var failure = nowUtc.UtcTicks;
        // 10,000 ticks per millisecond, so 12,345,678 ticks becomes 12,340,000.
        failure -= failure % TimeSpan.TicksPerMillisecond;

        // A lock ending after the representable maximum cannot be stored; refuse
        // instead of extending.
        if (failure > DateTimeOffset.MaxValue.UtcTicks - LockoutDuration.Ticks)
        {
            throw new ArgumentOutOfRangeException(
                nameof(nowUtc),
                "The lock would end after the last representable time.");
        }

        // The end is the truncated failure time plus 9,000,000,000 ticks (15 minutes). The counter
        // restarts at zero, so the first failure after the lock counts as 1.
        return new SignInFailure(0, new DateTimeOffset(failure + LockoutDuration.Ticks, TimeSpan.Zero));
    }
}
