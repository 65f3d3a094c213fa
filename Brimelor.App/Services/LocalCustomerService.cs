/*
 * Wraps customer lookups, additions, wholesale approval and payments around the gate for the fixed
 * session. Search, find and credit balance take no permission check. Adding customers and
 * recording payments need Sell, and wholesale approval needs ManageCustomers.
 */
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="ICustomerService"/> over the local single-file store.
/// </summary>
public sealed class LocalCustomerService : ICustomerService
{
    /// <summary>
    /// Set once in the constructor; with no host-state constructor, every call uses this same
    /// session.
    /// </summary>
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    public LocalCustomerService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<Customer>> SearchAsync(string text)
    {
        // A null search text fails here with ArgumentNullException before any gate turn is taken.
        ArgumentNullException.ThrowIfNull(text);
        return _gate.RunAsync(db => db.Customers.Search(text));
    }

    /// <inheritdoc/>
    public Task<Customer> AddAsync(CustomerRequest request)
    {
        // The null check runs before the role check, so a null request reports
        // ArgumentNullException whatever the operator's role.
        ArgumentNullException.ThrowIfNull(request);
        AccessPolicy.Require(_session.Role, Permission.Sell);
        return _gate.RunAsync(db => db.Customers.Add(_session, request));
    }

    /// <inheritdoc/>
    public Task<Customer?> FindAsync(long customerId) => _gate.RunAsync(db => db.Customers.Find(customerId));

    /// <inheritdoc/>
    public Task<long> CreditBalanceAsync(long customerId) => _gate.RunAsync(db => db.Customers.CreditBalance(customerId));

    /// <inheritdoc/>
    public Task SetWholesaleApprovedAsync(long customerId, bool approved)
    {
        AccessPolicy.Require(_session.Role, Permission.ManageCustomers);
        return _gate.RunAsync(db => db.Customers.SetWholesaleApproved(_session, customerId, approved));
    }

    /// <inheritdoc/>
    public Task<CustomerPayment> RecordPaymentAsync(CustomerPaymentRequest request)
    {
        // Same order as AddAsync: null request first, then the Sell check, then the gate call with
        // the session attached.
        ArgumentNullException.ThrowIfNull(request);
        AccessPolicy.Require(_session.Role, Permission.Sell);
        return _gate.RunAsync(db => db.Customers.RecordPayment(_session, request));
    }
}
