/*
 * Bundles one temporary shop file, a gate over its database and the manager's context. It hands
 * out Local services bound to a chosen session, so tests reach the books through the same layer as
 * the app. Disposing it closes the gate and then the shop.
 */
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

/// <summary>
/// A shop file with its first manager signed in, and the Local services over it built the way
/// StartupViewModel.BuildScreens builds them.
/// </summary>
public sealed class ShopServices : IDisposable
{
    public ShopServices()
    {
        Shop = new TempShop();
        Gate = new DatabaseGate(Shop.Database);
        // The context wraps the gate rather than the raw database and carries the manager session
        // that every default service below uses.
        Context = new ShopContext(Gate, Shop.Manager(), TimeProvider.System);
        User = UserOf(Context.Session);
    }

    public TempShop Shop { get; }
    public DatabaseGate Gate { get; }
    public ShopContext Context { get; }
    public CurrentUser User { get; }
    public UserSession Session => Context.Session;
    public TimeProvider Clock => Context.Clock;

    public static CurrentUser UserOf(UserSession session) =>
        new(session.UserId, session.Login, session.DisplayName, session.Role);

    public LocalSalesService Sales(UserSession? session = null) => new(Gate, session ?? Session);
    public LocalCatalogService Catalog(UserSession? session = null) => new(Gate, session ?? Session);
    public LocalPurchasesService Purchases() => new(Gate, Session, Clock);
    public LocalDirhamRateService Rates() => new(Gate, Session);
    /// <summary>
    /// Settings, purchases and rates always run as the manager.
    /// </summary>
    public LocalStoreSettingsService Settings() => new(Gate, Session);
    public LocalCustomerService Customers(UserSession? session = null) => new(Gate, session ?? Session);

    /// <summary>Adds an item with stock bought in pounds, straight through the books.</summary>
    public CatalogItem Stock(string name = "Kettle", long price = 35_000, long quantity = 5, string? barcode = null)
    {
        // The 20 is the item's margin; the purchase of quantity units at 20_000 each is what gives
        // the item its stock, which is why the item is read again to return the updated quantity.
        var item = Shop.Database.Catalog.Add(Session, new CatalogItemRequest(name, barcode, price, 20));
        Shop.Database.Purchases.RecordInPounds(Session, item.ItemId, quantity, 20_000, null);
        return Shop.Database.Catalog.Find(item.ItemId)!;
    }

    public void Dispose()
    {
        // The gate works over the shop's database, so it is closed first.
        Gate.Dispose();
        Shop.Dispose();
    }
}
