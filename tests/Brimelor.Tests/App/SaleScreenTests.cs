/*
 * Drives the sale screen's view model against a real shop file. It checks what each till action
 * does to the basket, the books, the stock and the audit trail. Each test builds a ShopServices
 * and stocks items straight through the database. It then works the screen the way a cashier would
 * and reads results back from both the view model and the database. Screen binds every service to
 * one session, so a seller's screen runs with the seller's permissions, while Seller adds and
 * signs in a second user through the manager session.
 */
using Avalonia.Controls;
using Brimelor.App;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

public class SaleScreenTests
{
    /// <summary>
    /// Sales, catalog and customers follow the given session, which defaults to the signed-in
    /// manager; settings always come from the manager session because ShopServices.Settings takes
    /// none.
    /// </summary>
    private static SaleViewModel Screen(ShopServices services, UserSession? session = null)
    {
        var who = session ?? services.Session;
        var settings = services.Settings();
        return new SaleViewModel(services.Sales(who), services.Catalog(who), null, settings,
            ShopServices.UserOf(who), services.Customers(who));
    }

    /// <summary>
    /// The manager session creates the user, and the returned session is a fresh sign-in as that
    /// seller.
    /// </summary>
    private static UserSession Seller(ShopServices services)
    {
        services.Shop.Database.Users.CreateUser(services.Session, "seller@shop.test", "Seller", UserRole.Seller, "seller-pass-1");
        return services.Shop.Database.Users.SignIn("seller@shop.test", "seller-pass-1");
    }

    [Fact]
    public async Task Cash_sale_posts_lowers_stock_shows_the_receipt_and_clears_the_basket()
    {
        using var services = new ShopServices();
        var item = services.Stock(barcode: "6221234567890");
        var sale = Screen(services);
        var closed = 0;
        sale.SaleClosed += (_, _) => closed++;

        // The "3*" prefix gives the scanned barcode a quantity of 3; adding the same item again by
        // id raises that line to 4 rather than adding a second line, and the decrement below
        // brings it back to 3.
        sale.SearchText = "3*6221234567890";
        await sale.AddFromSearchAsync();
        await sale.AddItemAsync(item.ItemId);
        Assert.Equal("4", Assert.Single(sale.Lines).QuantityText);
        sale.Lines[0].DecrementCommand.Execute(null);
        // Three Kettles at 35_000 each show as 1,050, so receiving 5 is short and the sale is
        // refused with the basket and receipt untouched.
        sale.ReceivedText = "5";
        await sale.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Equal((Strings.InvalidValue, 1, null), (sale.Error, sale.Lines.Count, sale.LastReceipt));
        sale.ReceivedText = "2000";
        // Change is received minus total: 2000 - 1,050 = 950.
        Assert.Equal("950", sale.ChangeText);

        await sale.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Null(sale.Error);
        Assert.Equal(("Kettle", "1,050"), (sale.LastReceipt!.Lines[0].Name, sale.LastReceipt.TotalText));
        Assert.Empty(sale.Lines);
        Assert.Equal(1, closed);
        Assert.Equal("#2", sale.InvoiceNumberText);
        // Stock started at 5 and three were sold, leaving 2.
        Assert.Equal(2, services.Shop.Database.Catalog.Find(item.ItemId)!.Quantity);
    }

    [Fact]
    public async Task Discount_and_price_override_need_their_permissions_and_are_audited()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        var seller = Screen(services, Seller(services));
        Assert.False(seller.CanDiscount || seller.CanEditPrice);
        await seller.AddItemAsync(item.ItemId);
        // The seller's discount entry has no effect, and the total stays at the full 350.
        seller.DiscountText = "50";
        Assert.Equal("350", seller.TotalText);

        var manager = Screen(services);
        await manager.AddItemAsync(item.ItemId);
        // The manager raises the unit price to 400 and takes 50 off, so 400 - 50 = 350; both
        // changes must appear in today's audit entries.
        manager.Lines[0].UnitPriceText = "400";
        manager.DiscountText = "50";
        await manager.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Equal("350", manager.LastReceipt!.TotalText);
        var actions = services.Shop.Database.Audit.ForDay(services.Session, BusinessCalendar.DayOf(DateTimeOffset.UtcNow))
            .Select(e => e.Action).ToList();
        Assert.Contains(AuditAction.SaleDiscount, actions);
        Assert.Contains(AuditAction.SalePriceOverridden, actions);
    }

    [Fact]
    public async Task Bank_number_is_used_once_and_credit_needs_a_customer()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        var sale = Screen(services);
        // Each call adds one Kettle and tries to post it with the given payment method and
        // transaction number.
        async Task Sell(string method, string? transaction = null)
        {
            await sale.AddItemAsync(item.ItemId);
            sale.SelectPaymentCommand.Execute(method);
            sale.TransactionNumberText = transaction;
            await sale.CompleteSaleCommand.ExecuteAsync(null);
        }

        await Sell("bank", "TX-1001");
        Assert.Null(sale.Error);
        // The same transaction number on a second bank sale is refused, and that Kettle stays in
        // the basket.
        await Sell("bank", "TX-1001");
        Assert.Equal(Strings.BankakTransactionNumberUsed, sale.Error);
        Assert.Single(sale.Lines);

        // The basket still holds the refused line, so switching to credit here tests only the
        // missing-customer rule.
        sale.SelectPaymentCommand.Execute("credit");
        await sale.CompleteSaleCommand.ExecuteAsync(null);
        Assert.Equal(Strings.CreditNeedsCustomer, sale.Error);
    }

    [Fact]
    public async Task Customer_is_added_sold_to_on_credit_and_settles_up_to_the_balance()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        var sale = Screen(services);
        // In customer mode the search text becomes the new customer's name.
        sale.ToggleCustomerModeCommand.Execute(null);
        sale.SearchText = "Amna";
        await sale.AddNewCustomerCommand.ExecuteAsync(null);
        Assert.Equal("Amna", sale.CustomerName);

        await sale.AddItemAsync(item.ItemId);
        sale.SelectPaymentCommand.Execute("credit");
        var changed = new List<string?>();
        sale.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await sale.CompleteSaleCommand.ExecuteAsync(null);
        // The 350 credit sale becomes the customer's balance, and the screen must raise a change
        // for BalanceAfterText so a bound view refreshes it.
        Assert.Equal("350", sale.CustomerBalanceText);
        Assert.Contains(nameof(sale.BalanceAfterText), changed);

        sale.ToggleSettleCommand.Execute(null);
        // One more than the 350 balance is refused; 100 is then accepted, leaving 350 - 100 = 250.
        sale.SettleAmountText = "351";
        await sale.RecordPaymentCommand.ExecuteAsync(null);
        Assert.Equal(Strings.PaymentExceedsBalance, sale.Error);
        sale.SettleAmountText = "100";
        await sale.RecordPaymentCommand.ExecuteAsync(null);
        Assert.Equal("250", sale.CustomerBalanceText);

        var seller = Seller(services);
        // A seller may not approve wholesale customers but the manager may, and reselecting the
        // customer loads the flag into the screen.
        await Assert.ThrowsAsync<PermissionDeniedException>(() =>
            services.Customers(seller).SetWholesaleApprovedAsync(sale.CustomerId!.Value, true));
        await services.Customers().SetWholesaleApprovedAsync(sale.CustomerId!.Value, true);
        await sale.SelectCustomerAsync(sale.CustomerId.Value);
        Assert.True(sale.IsWholesaleCustomer);
    }

    [Fact]
    public async Task Invoice_is_found_by_number_voided_and_a_second_void_is_refused()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        var invoice = await services.Sales().PostAsync([new SaleLineRequest(item.ItemId, 1, 35_000)], 0);
        // Each call makes an independent lookup screen already filled with the invoice number, so
        // two screens can hold the same invoice.
        InvoiceLookupViewModel Lookup() => new(services.Sales(), services.Catalog(), services.Settings(), services.User)
        {
            NumberText = invoice.Number.ToString(),
        };

        var first = Lookup();
        var second = Lookup();
        await first.FindCommand.ExecuteAsync(null);
        // Both screens load the invoice before either voids it, so the second still shows it as
        // voidable.
        await second.FindCommand.ExecuteAsync(null);
        Assert.Equal("Kettle", first.Receipt!.Lines[0].Name);

        await first.VoidCommand.ExecuteAsync(null);
        Assert.True(first.Receipt!.IsVoided);
        Assert.False(first.CanVoid);
        // The stale screen's void is refused by the books. Stock shows a single restore: 5 - 1 + 1
        // = 5.
        await second.VoidCommand.ExecuteAsync(null);
        Assert.Equal(Strings.InvoiceAlreadyVoided, second.Error);
        Assert.Equal(5, services.Shop.Database.Catalog.Find(item.ItemId)!.Quantity);
    }

    [Fact]
    public async Task Sale_view_builds_its_controls_for_the_screen()
    {
        using var services = new ShopServices();
        var sale = Screen(services);
        // SaleView is built on the headless UI thread; finding SearchBox shows that the markup
        // loaded and named its controls.
        var searchBox = await Headless.Run(() =>
        {
            var view = new SaleView { DataContext = sale };
            return view.FindControl<TextBox>("SearchBox");
        });
        Assert.NotNull(searchBox);
    }
}
