/*
 * Posts, voids and looks up sales invoices for the signed-in user, checking each step against the
 * access policy before handing the work to the database gate. The service is built either over a
 * fixed gate and session or over a host's live state. The Gate and Session properties use the
 * state's current values when there is one, so each call sees whichever database and user are
 * active at that moment. The three PostAsync overloads differ only in how payment is described,
 * and they share one permission rule.
 */
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="ISalesService"/> over the open database. Posting an invoice needs
/// <see cref="Permission.SellWithDiscount"/> when it grants a discount and
/// <see cref="Permission.Sell"/> otherwise. Every operation runs through
/// the gate.
/// </summary>
public sealed class LocalSalesService : ISalesService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    /// <summary>
    /// When set, this state takes precedence over _gate and _session, which stay null under the
    /// internal constructor.
    /// </summary>
    private readonly LocalHostState? _state;

    public LocalSalesService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>Built over a host's live state, so sessions and databases can change while it serves.</summary>
    internal LocalSalesService(LocalHostState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    private DatabaseGate Gate => _state?.Gate ?? _gate;

    /// <summary>
    /// Read on every access rather than cached, so a session swap in the live state applies from
    /// the next call.
    /// </summary>
    private UserSession Session => _state?.Session ?? _session;

    public Task<Invoice> PostAsync(IReadOnlyList<SaleLineRequest> lines, long discount)
    {
        // A discount of zero or below needs only Sell; a discount of 500, for example, demands
        // SellWithDiscount.
        AccessPolicy.Require(Session.Role, discount > 0 ? Permission.SellWithDiscount : Permission.Sell);
        return Gate.RunAsync(db => db.Sales.Post(Session, lines, discount));
    }

    public Task<Invoice> PostAsync(
        IReadOnlyList<SaleLineRequest> lines, long discount, PaymentMethod paymentMethod)
    {
        AccessPolicy.Require(Session.Role, discount > 0 ? Permission.SellWithDiscount : Permission.Sell);
        return Gate.RunAsync(db => db.Sales.Post(Session, lines, discount, paymentMethod));
    }

    public Task<Invoice> PostAsync(
        IReadOnlyList<SaleLineRequest> lines, long discount, SalePayment payment)
    {
        AccessPolicy.Require(Session.Role, discount > 0 ? Permission.SellWithDiscount : Permission.Sell);
        return Gate.RunAsync(db => db.Sales.Post(Session, lines, discount, payment));
    }

    public Task<long?> PeekNextNumberAsync()
    {
        return Gate.RunAsync<long?>(db => db.Sales.PeekNextNumber());
    }

    public Task VoidAsync(long invoiceId)
    {
        AccessPolicy.Require(Session.Role, Permission.VoidInvoice);
        return Gate.RunAsync(db => { db.Sales.Void(Session, invoiceId); return true; });
    }

    /// <summary>
    /// Invoice lookups reuse the Sell permission rather than a dedicated one.
    /// </summary>
    public Task<Invoice?> FindByNumberAsync(long number)
    {
        AccessPolicy.Require(Session.Role, Permission.Sell);
        return Gate.RunAsync(db => db.Invoices.FindByNumber(number));
    }

    public Task<Invoice?> FindAsync(long id)
    {
        AccessPolicy.Require(Session.Role, Permission.Sell);
        return Gate.RunAsync(db => db.Invoices.Find(id));
    }
}
