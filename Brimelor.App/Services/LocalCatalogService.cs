using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="ICatalogService"/> over the local single-file store.
/// </summary>
/// <remarks>
/// In the local editions a single operator signs in and out on the same machine, so
/// the session is a lifetime-long <see cref="UserSession"/> resolved at startup.
/// </remarks>
public sealed class LocalCatalogService : ICatalogService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly LocalHostState? _state;

    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The operator using this editor.</param>
    public LocalCatalogService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Builds the host-state form: each call reads the current gate and session, so it follows
    /// sign-in and sign-out.
    /// </summary>
    internal LocalCatalogService(LocalHostState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    private DatabaseGate Gate => _state?.Gate ?? _gate;

    /// <summary>
    /// This throws when host state is present and nobody is signed in. Calls that need a role
    /// therefore fail before reaching the database.
    /// </summary>
    private UserSession Session => _state?.Session ?? _session;

    /// <inheritdoc/>
    public Task<IReadOnlyList<CatalogItem>> ListAsync(bool includeArchived) =>
        Gate.RunAsync(db => db.Catalog.List(includeArchived));

    /// <inheritdoc/>
    public Task<CatalogItem?> FindAsync(long itemId) => Gate.RunAsync(db => db.Catalog.Find(itemId));

    /// <inheritdoc/>
    public Task<CatalogItem?> FindByBarcodeAsync(string barcode)
    {
        // Null checks come before the permission check, so a bad argument is reported even to a
        // caller without rights.
        ArgumentNullException.ThrowIfNull(barcode);
        return Gate.RunAsync(db => db.Catalog.FindByBarcode(barcode));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<CatalogItem>> SearchAsync(string text, bool includeArchived)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Gate.RunAsync(db => db.Catalog.Search(text, includeArchived));
    }

    /// <inheritdoc/>
    public Task<CatalogItem> AddAsync(CatalogItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Session is read again inside the gate lambda. With host state, that second read happens
        // on the gate's turn.
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        return Gate.RunAsync(db => db.Catalog.Add(Session, request));
    }

    /// <inheritdoc/>
    public Task UpdateAsync(long itemId, CatalogItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        return Gate.RunAsync(db => db.Catalog.Update(Session, itemId, request));
    }

    /// <inheritdoc/>
    public Task SetArchivedAsync(long itemId, bool archived)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        return Gate.RunAsync(db => db.Catalog.SetArchived(Session, itemId, archived));
    }

    /// <inheritdoc/>
    public Task<long> SuggestPriceAsync(long itemId)
    {
        AccessPolicy.Require(Session.Role, Permission.ManageCatalog);
        // The suggestion is worked out by the database layer from the item's data under the
        // session, and is returned in the catalogue's price unit.
        return Gate.RunAsync(db => db.Catalog.SuggestedPrice(Session, itemId));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<StockLine>> StockAsync()
    {
        // Stock needs ViewStock, not ManageCatalog, so staff who cannot edit items can still see
        // levels.
        AccessPolicy.Require(Session.Role, Permission.ViewReports);
        return Gate.RunAsync(db => db.Catalog.Stock(Session));
    }
}
