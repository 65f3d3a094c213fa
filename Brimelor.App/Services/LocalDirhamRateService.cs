/*
 * Reads today's dirham rate and records a new one. Gate and session are resolved on each call,
 * from host state when built on it, or from the fixed values otherwise.
 */
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IDirhamRateService"/> over the local single-file store.
/// </summary>
public sealed class LocalDirhamRateService : IDirhamRateService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly LocalHostState? _state;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    public LocalDirhamRateService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    internal LocalDirhamRateService(LocalHostState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    private DatabaseGate Gate => _state?.Gate ?? _gate;

    /// <summary>
    /// With host state this throws InvalidOperationException while nobody is signed in; TodayAsync
    /// reads only Gate and so needs no session.
    /// </summary>
    private UserSession Session => _state?.Session ?? _session;

    /// <inheritdoc/>
    public Task<DirhamRate?> TodayAsync() => Gate.RunAsync(db => db.DirhamRates.Today());

    /// <inheritdoc/>
    public Task RecordAsync(long piastersPerDirham)
    {
        AccessPolicy.Require(Session.Role, Permission.RecordDirhamRate);
        // Session is read again inside the gate call, so with host state it is whatever is current
        // when the turn runs.
        return Gate.RunAsync(db => db.DirhamRates.Record(Session, piastersPerDirham, null));
    }
}
