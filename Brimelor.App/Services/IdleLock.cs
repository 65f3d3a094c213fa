namespace Brimelor.App.Services;

/// <summary>
/// Signs the cabinet out after a stretch with no key or pointer input: every <see cref="Touch"/>
/// restarts the countdown, and <see cref="Expired"/> is raised when it runs out, on the
/// synchronization context the lock was made on (the UI thread in the program).
/// </summary>
public sealed class IdleLock : IDisposable
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(15);

    private readonly TimeSpan _timeout;
    private readonly SynchronizationContext? _context;
    private readonly ITimer _timer;

    public IdleLock(TimeProvider clock, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);
        _timeout = timeout;
        _context = SynchronizationContext.Current;
        _timer = clock.CreateTimer(_ => OnTimeout(), null, timeout, Timeout.InfiniteTimeSpan);
    }

    public event EventHandler? Expired;

    /// <summary>Input was seen: the countdown starts again.</summary>
    public void Touch() => _timer.Change(_timeout, Timeout.InfiniteTimeSpan);

    public void Dispose() => _timer.Dispose();

    private void OnTimeout()
    {
        if (_context is null)
        {
            Expired?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            _context.Post(_ => Expired?.Invoke(this, EventArgs.Empty), null);
        }
    }
}
