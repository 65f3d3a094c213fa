/*
 * Builds the whole host through AppComposition.CreateHost inside the headless Avalonia session. It
 * then checks that the licence calls report the server's refusal. After that it creates the shop,
 * adds the first manager and records stock, a rate, a purchase and a sale. Last, it signs out and
 * proves that the recovery key sets a new password that unlocks the same data.
 */
using Brimelor.App;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

public class HostCompositionTests
{
    [Fact]
    public async Task Composed_host_creates_the_shop_and_its_services_serve_the_signed_in_session()
    {
        using var folder = new TempShop(create: false);
        var activation = new ActivationClient(new HttpClient(StubHandler.Refusing()), new Uri("http://127.0.0.1:9/api/v1/"));
        // Headless.Run runs the composition on the headless session's dispatcher.
        using var host = await Headless.Run(() => AppComposition.CreateHost(
            new AppPaths(folder.Folder), new FixedMachine(), activation, TimeProvider.System, TempShop.CheapKdf));

        Assert.Equal(LicenseStatus.Missing, await host.Host.GetLicenseStatusAsync());
        var refused = await host.Host.ActivateAsync("CODE-1234", CancellationToken.None);
        Assert.Equal((ActivationState.Failed, "refused here"), (refused.State, refused.Message));

        var key = await host.Host.CreateDatabaseAsync(TempShop.Password);
        Assert.Null(host.Auth.Current);
        // Shop services refuse to work until someone has signed in.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Purchases.ForTodayAsync());
        await host.Auth.CreateFirstManagerAsync("owner@shop.test", "Owner", TempShop.ManagerPassword);

        var item = await host.Catalog.AddAsync(new CatalogItemRequest("Kettle", null, 35_000, 20));
        await host.Rates.RecordAsync(1_500);
        await host.Purchases.RecordInDirhamsAsync(item.ItemId, 3, 100_000);
        var invoice = await host.Sales.PostAsync([new SaleLineRequest(item.ItemId, 1, 35_000)], 0);
        // Three bought and one sold leaves 2 in stock.
        Assert.Equal(2, (await host.Catalog.FindAsync(item.ItemId))!.Quantity);

        host.Host.ReturnToSignIn();
        await Assert.ThrowsAsync<InvalidCredentialsException>(() => host.Host.UnlockAsync("wrong-password"));
        // The key returned by CreateDatabaseAsync resets the password, and the existing manager
        // stays.
        Assert.True((await host.Host.RecoverAsync(key, "recovered-pass-1")).HasUsers);
        await host.Auth.SignInAsync("owner@shop.test", TempShop.ManagerPassword);
        Assert.Equal(invoice.Number, (await host.Sales.FindAsync(invoice.Id))!.Number);
        Assert.True((await host.Host.UnlockAsync("recovered-pass-1")).HasUsers);
    }
}
