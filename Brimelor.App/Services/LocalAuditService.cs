using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IAuditService"/> over the local single-file store.
/// </summary>
/// <remarks>
/// Reading and verifying the trail both require <see cref="Permission.ViewAudit"/> and
/// take their gate turn like every other database call.
/// </remarks>
public sealed class LocalAuditService : IAuditService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly TimeProvider _clock;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    /// <param name="clock">The time source, so "today" is the business day.</param>
    public LocalAuditService(DatabaseGate gate, UserSession session, TimeProvider clock)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<AuditEntry>> ForTodayAsync()
    {
        // The permission is checked before queuing on the gate, so a refused caller never waits
        // for the database.
        AccessPolicy.Require(_session.Role, Permission.ViewAudit);
        // The day comes from the clock at the moment of the call, mapped through the business
        // calendar. It is not taken from the UTC date.
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return _gate.RunAsync(db => db.Audit.ForDay(_session, day));
    }

    /// <inheritdoc/>
    public Task<AuditVerification> VerifyAsync()
    {
        AccessPolicy.Require(_session.Role, Permission.ViewAudit);
        // Verify passes the session through, so the trail itself also sees who checked it.
        return _gate.RunAsync(db => db.Audit.Verify(_session));
    }
}
