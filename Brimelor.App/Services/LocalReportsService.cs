using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IReportsService"/> over the open database: a business-day report
/// and one for the calendar month the day falls in. Both need
/// <see cref="Permission.ViewReports"/> and run through the gate.
/// </summary>
public sealed class LocalReportsService(DatabaseGate gate, UserSession session, TimeProvider clock)
    : IReportsService
{
    private readonly DatabaseGate _gate = gate ?? throw new ArgumentNullException(nameof(gate));
    private readonly UserSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly TimeProvider _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public Task<DailyReport> DailyAsync()
    {
        // Checked before the gate, so a denied caller gets the exception from the call itself.
        AccessPolicy.Require(_session.Role, Permission.ViewReports);
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return _gate.RunAsync(db => db.Reports.Daily(_session, day));
    }

    public Task<MonthlyReport> MonthlyAsync()
    {
        AccessPolicy.Require(_session.Role, Permission.ViewReports);
        // The month is that of the Khartoum business day, not of UTC. With a two-hour offset,
        // 23:30 UTC on 31 January reports February.
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return _gate.RunAsync(db => db.Reports.Monthly(_session, day.Year, day.Month));
    }
}
