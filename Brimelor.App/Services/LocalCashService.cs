/*
 * Serves the cash position, counts, owner movements, reversals and today's movements for the one
 * session given at construction. Each method first checks that session's role against a permission
 * on the caller's thread. It then queues a single database call through the gate and returns that
 * call's task.
 */
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="ICashService"/> over the local single-file store.
/// </summary>
public sealed class LocalCashService : ICashService
{
    /// <summary>
    /// Every database call goes through this gate; none of the methods touch the database directly.
    /// </summary>
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly TimeProvider _clock;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    /// <param name="clock">The time source, so "today" is the business day.</param>
    public LocalCashService(DatabaseGate gate, UserSession session, TimeProvider clock)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <inheritdoc/>
    public Task<CashPosition> PositionAsync()
    {
        AccessPolicy.Require(_session.Role, Permission.ViewCashPosition);
        return _gate.RunAsync(db => db.Cash.Position(_session));
    }

    /// <inheritdoc/>
    public Task<CashCount> CountAsync(long counted)
    {
        // The counted amount reaches the data layer as given, with no range check here.
        AccessPolicy.Require(_session.Role, Permission.CountCash);
        return _gate.RunAsync(db => db.Cash.Count(_session, counted, null));
    }

    /// <inheritdoc/>
    public Task RecordOwnerMovementAsync(CashMovementKind kind, long amount)
    {
        AccessPolicy.Require(_session.Role, Permission.RecordOwnerMovement);
        return _gate.RunAsync(db => db.Cash.RecordOwnerMovement(_session, kind, amount, null));
    }

    /// <inheritdoc/>
    public Task ReverseMovementAsync(long movementId)
    {
        AccessPolicy.Require(_session.Role, Permission.ReverseOwnerMovement);
        return _gate.RunAsync(db => db.Cash.Reverse(_session, movementId, null));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<CashMovement>> MovementsForTodayAsync()
    {
        AccessPolicy.Require(_session.Role, Permission.ViewCashPosition);
        // The business day is read from the clock before the gate turn is queued, so a call
        // waiting behind others still uses the day it was made on.
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return _gate.RunAsync(db => db.Cash.MovementsForDay(day));
    }
}
