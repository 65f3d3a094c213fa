using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IPurchasesService"/> over the open database. Every operation needs
/// the purchase permissions, and each runs through the gate.
/// </summary>
public sealed class LocalPurchasesService : IPurchasesService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Set only by the state constructor. The other fields are then left unset, and the properties
    /// below read through the state.
    /// </summary>
    private readonly LocalHostState? _state;

    /// <param name="gate">The gate to the open database.</param>
    /// <param name="session">The signed-in session whose audit the write carries.</param>
    /// <param name="clock">Stamps the workday; injected so a test can fix the instant.</param>
    public LocalPurchasesService(DatabaseGate gate, UserSession session, TimeProvider clock)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Built over a host's live state, so sessions and databases can change while it serves.</summary>
    internal LocalPurchasesService(LocalHostState state, TimeProvider clock)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// With a state, a closed database or a missing session throws from the state instead of
    /// falling back to the unset fields.
    /// </summary>
    private DatabaseGate Gate => _state?.Gate ?? _gate;

    private UserSession Session => _state?.Session ?? _session;

    public Task RecordInDirhamsAsync(long itemId, long quantity, long unitCostFils)
    {
        AccessPolicy.Require(Session.Role, Permission.RecordPurchase);
        // Session is read again when the gate runs the lambda, not when the call is made.
        return Gate.RunAsync(db => db.Purchases.RecordInDirhams(Session, itemId, quantity, unitCostFils, null));
    }

    /// <summary>
    /// The unit cost is in piasters here and in fils in the dirham overload. Each overload passes
    /// its own unit on unconverted.
    /// </summary>
    public Task RecordInPoundsAsync(long itemId, long quantity, long unitCostPiasters)
    {
        AccessPolicy.Require(Session.Role, Permission.RecordPurchase);
        return Gate.RunAsync(db => db.Purchases.RecordInPounds(Session, itemId, quantity, unitCostPiasters, null));
    }

    public Task ReverseAsync(long purchaseId)
    {
        // Reversal has its own permission, separate from recording a purchase.
        AccessPolicy.Require(Session.Role, Permission.ReversePurchase);
        return Gate.RunAsync(db => db.Purchases.Reverse(Session, purchaseId, null));
    }

    public Task<IReadOnlyList<Purchase>> ForTodayAsync()
    {
        // The workday is a Sudan day (Asia/Khartoum) regardless of where the
        // till runs, and UtcNow comes from the clock so a test can fix it.
        AccessPolicy.Require(Session.Role, Permission.RecordPurchase);
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return Gate.RunAsync(db => db.Purchases.ForDay(Session, day));
    }
}
