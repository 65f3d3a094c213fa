/*
 * Exercises the shop's bookkeeping end to end against a real database file made by TempShop,
 * driving catalog, purchases, sales, customers, expenses, cash, reports, audit, settings and
 * licence stores through one signed-in manager session. Each test builds its own shop, so stock,
 * balances and invoice numbers start from nothing and the expected figures can be worked out by
 * hand from the calls in that test. Money amounts are whole integers, and the assertions check
 * both the returned records and the totals read back afterwards.
 */
using Brimelor.Core;
using Brimelor.Data;
using Microsoft.Data.Sqlite;

namespace Brimelor.Tests.Data;

public class BookTests
{
    /// <summary>
    /// Adds one catalog item with a default name and a price of 35,000, the price the sale lines
    /// below also use; a second call with the same name is refused, which the first test relies on.
    /// </summary>
    private static CatalogItem AddItem(TempShop shop, UserSession manager, string name = "Kettle", long price = 35_000) =>
        shop.Database.Catalog.Add(manager, new CatalogItemRequest(name, null, price, 20));

    [Fact]
    public void Catalog_purchase_sale_and_void_move_stock()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var item = AddItem(shop, manager);
        // Adding the same name again throws, so catalog names must be unique.
        Assert.Throws<InvalidOperationException>(() => AddItem(shop, manager));

        // Stock comes only from purchases: the item starts at zero and 5 units bought make 5 on
        // hand.
        shop.Database.Purchases.RecordInPounds(manager, item.ItemId, 5, 20_000, null);
        Assert.Equal(5, shop.Database.InventoryItems.Find(item.ItemId)!.Quantity);
        // Selling 6 when only 5 are held is refused as a whole rather than driving stock negative.
        Assert.Throws<InsufficientStockException>(() =>
            shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 6, 35_000)]));

        // Two units at 35,000 give a 70,000 invoice and leave 5 − 2 = 3 in stock.
        var invoice = shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 2, 35_000)]);
        Assert.Equal(70_000, invoice.TotalAmount);
        Assert.Equal(3, shop.Database.Catalog.Find(item.ItemId)!.Quantity);
        // Posting advances the invoice counter by one, so the next number offered is this
        // invoice's number plus one.
        Assert.Equal(invoice.Number + 1, shop.Database.Sales.PeekNextNumber());

        // Voiding keeps the invoice on file, marked voided, and puts its 2 units back, restoring
        // stock to 5; a second void of the same invoice throws.
        shop.Database.Sales.Void(manager, invoice.Id);
        Assert.True(shop.Database.Invoices.FindByNumber(invoice.Number)!.IsVoided);
        Assert.Equal(5, shop.Database.Catalog.Find(item.ItemId)!.Quantity);
        Assert.Throws<InvoiceAlreadyVoidedException>(() => shop.Database.Sales.Void(manager, invoice.Id));

        // Archiving hides the item from the default list but keeps it in the full list.
        shop.Database.Catalog.SetArchived(manager, item.ItemId, true);
        Assert.Empty(shop.Database.Catalog.List(includeArchived: false));
        Assert.Single(shop.Database.Catalog.List(includeArchived: true));
    }

    [Fact]
    public void Dirham_purchase_needs_a_rate_and_prices_from_it()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var item = AddItem(shop, manager);
        // A dirham purchase throws until a rate has been recorded for the day.
        Assert.Throws<DirhamRateMissingException>(() =>
            shop.Database.Purchases.RecordInDirhams(manager, item.ItemId, 2, 100_000, null));

        // The recorded rate becomes today's rate, and later dirham purchases are priced from it.
        var rate = shop.Database.DirhamRates.Record(manager, 1_500, "market");
        Assert.Equal(rate.Id, shop.Database.DirhamRates.Today()!.Id);
        var purchase = shop.Database.Purchases.RecordInDirhams(manager, item.ItemId, 2, 100_000, null);
        // Cost is converted per unit and then multiplied: 2 units at 100,000 fils each at rate
        // 1,500 cost 2 × FilsToPiasters(100,000, 1,500).
        Assert.Equal(2 * CurrencyConversion.FilsToPiasters(100_000, 1_500), purchase.TotalCost);
        // The suggested selling price follows the latest dirham cost, the rate and the same 20 the
        // item was created with.
        Assert.Equal(Pricing.SellPrice(100_000, 1_500, 20), shop.Database.Catalog.SuggestedPrice(manager, item.ItemId));

        // Once a unit from the purchase has been sold, reversing that purchase is refused.
        shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 1, 35_000)]);
        Assert.Throws<PurchaseNotReversibleException>(() => shop.Database.Purchases.Reverse(manager, purchase.Id, null));
    }

    [Fact]
    public void Customer_credit_is_settled_up_to_its_balance()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var item = AddItem(shop, manager);
        shop.Database.Purchases.RecordInPounds(manager, item.ItemId, 5, 20_000, null);
        var customer = shop.Database.Customers.Add(manager, new CustomerRequest("Amna", null));
        // A credit sale with no customer attached throws CustomerRequiredException.
        Assert.Throws<CustomerRequiredException>(() => shop.Database.Sales.Post(manager,
            [new SaleLineRequest(item.ItemId, 1, 35_000)], 0, new SalePayment(PaymentMethod.Credit)));

        shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 1, 35_000)], 0,
            new SalePayment(PaymentMethod.Credit, customerId: customer.Id));
        // The credit sale of one unit at 35,000 becomes the customer's whole balance.
        Assert.Equal(35_000, shop.Database.Customers.CreditBalance(customer.Id));
        // A payment of 35,001, one more than the balance, is refused; payments may only settle up
        // to what is owed.
        Assert.Throws<PaymentExceedsBalanceException>(() => shop.Database.Customers.RecordPayment(manager,
            new CustomerPaymentRequest(customer.Id, 35_001, PaymentMethod.Cash, null, null)));
        // Paying 5,000 leaves 35,000 − 5,000 = 30,000 owed.
        shop.Database.Customers.RecordPayment(manager, new CustomerPaymentRequest(customer.Id, 5_000, PaymentMethod.Cash, null, null));
        Assert.Equal(30_000, shop.Database.Customers.CreditBalance(customer.Id));

        shop.Database.Customers.SetWholesaleApproved(manager, customer.Id, true);
        Assert.True(shop.Database.Customers.Find(customer.Id)!.IsWholesaleApproved);
        // Only the 5,000 cash payment shows as customer payments in the drawer position; the
        // credit sale itself brought in no cash.
        Assert.Equal(5_000, shop.Database.Cash.Position(manager).CustomerPayments);
    }

    [Fact]
    public void Bank_transfer_number_is_used_once()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var item = AddItem(shop, manager);
        shop.Database.Purchases.RecordInPounds(manager, item.ItemId, 5, 20_000, null);
        // Builds a fresh bank payment carrying the same transfer reference each time it is called.
        SalePayment Bank() => new(PaymentMethod.Bank, new BankTransfer("TX-1001", null));
        shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 1, 35_000)], 0, Bank());
        // Reusing that transfer reference on a second sale throws DuplicateBankTransferException.
        Assert.Throws<DuplicateBankTransferException>(() =>
            shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 1, 35_000)], 0, Bank()));
    }

    [Fact]
    public void Expenses_categories_and_cash_follow_the_drawer()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var expenses = shop.Database.Expenses;
        var category = expenses.AddCategory(manager, "Rent", ExpenseKind.Fixed);
        // The name is refused even with surrounding spaces and a different kind, so the duplicate
        // check trims the name and ignores the kind.
        Assert.Throws<InvalidOperationException>(() => expenses.AddCategory(manager, " Rent ", ExpenseKind.Recurring));
        Assert.Equal("Shop rent", expenses.RenameCategory(manager, category.Id, "Shop rent").Name);

        // A 4,000 expense paid from the cashbox takes the drawer's expected cash from 0 to −4,000.
        var expense = expenses.Record(manager, ExpenseRequest.InPounds(category.Id, 4_000, PaymentSource.Cashbox, null));
        Assert.Equal(-4_000, shop.Database.Cash.Position(manager).Expected);
        // Reversing records a new entry of −4,000 rather than deleting the expense, so expected
        // cash returns to 0 and the day lists two expenses.
        var reversal = expenses.Reverse(manager, expense.Id);
        Assert.Equal(-4_000, reversal.Amount);
        // An expense can be reversed only once.
        Assert.Throws<EntryAlreadyReversedException>(() => expenses.Reverse(manager, expense.Id));
        Assert.Equal(0, shop.Database.Cash.Position(manager).Expected);
        Assert.Equal(2, expenses.ForDay(BusinessCalendar.DayOf(DateTimeOffset.UtcNow)).Count);

        // An archived category still lists but accepts no new expenses.
        expenses.SetCategoryArchived(manager, category.Id, true);
        Assert.True(expenses.Categories().Single().IsArchived);
        Assert.Throws<InvalidOperationException>(() =>
            expenses.Record(manager, ExpenseRequest.InPounds(category.Id, 1_000, PaymentSource.Cashbox, null)));

        // An owner deposit of 10,000 raises expected cash to 10,000, so a count of 9,000 gives a
        // difference of 9,000 − 10,000 = −1,000.
        var movement = shop.Database.Cash.RecordOwnerMovement(manager, CashMovementKind.OwnerDeposit, 10_000, null);
        var count = shop.Database.Cash.Count(manager, 9_000, null);
        Assert.Equal(-1_000, count.Difference);
        // A cash movement, like an expense, can be reversed only once.
        shop.Database.Cash.Reverse(manager, movement.Id, null);
        Assert.Throws<EntryAlreadyReversedException>(() => shop.Database.Cash.Reverse(manager, movement.Id, null));
        Assert.Equal(2, shop.Database.Cash.MovementsForDay(BusinessCalendar.DayOf(DateTimeOffset.UtcNow)).Count);
    }

    [Fact]
    public void Daily_report_nets_sales_against_expenses()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        var item = AddItem(shop, manager);
        // Two units are bought at 20,000 and one is sold at 35,000, then 1,000 of expenses is
        // recorded.
        shop.Database.Purchases.RecordInPounds(manager, item.ItemId, 2, 20_000, null);
        shop.Database.Sales.Post(manager, [new SaleLineRequest(item.ItemId, 1, 35_000)]);
        var category = shop.Database.Expenses.AddCategory(manager, "Tea", ExpenseKind.Incidental);
        shop.Database.Expenses.Record(manager, ExpenseRequest.InPounds(category.Id, 1_000, PaymentSource.Cashbox, null));

        var today = BusinessCalendar.DayOf(DateTimeOffset.UtcNow);
        var report = shop.Database.Reports.Daily(manager, today);
        // Profit traced: net sales 35,000, minus the 20,000 cost of the one unit sold gives 15,000
        // sales profit, minus the 1,000 expense gives 14,000 net; the unsold unit does not count.
        Assert.Equal(35_000, report.Profit.NetSales);
        Assert.Equal(15_000, report.Profit.SalesProfit);
        Assert.Equal(14_000, report.Profit.NetProfit);
        // With all activity on today, the month's net profit equals the day's.
        Assert.Equal(14_000, shop.Database.Reports.Monthly(manager, today.Year, today.Month).Profit.NetProfit);
    }

    [Fact]
    public void Audit_chain_detects_an_altered_row()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        AddItem(shop, manager);
        // Creating the catalog item writes an audit entry for today.
        var entries = shop.Database.Audit.ForDay(manager, BusinessCalendar.DayOf(DateTimeOffset.UtcNow));
        Assert.Contains(entries, e => e.Action == AuditAction.CatalogItemCreated);
        Assert.True(shop.Database.Audit.Verify(manager).IsIntact);

        // Reads the open file's own connection so stored rows can be changed without going through
        // the books.
        var connection = TempShop.ConnectionOf(shop.Database);
        using (var command = connection.CreateCommand())
        {
            // Dropping the audit_log_no_update trigger first makes the direct update possible; the
            // update then changes row 2 behind the books.
            command.CommandText = "DROP TRIGGER audit_log_no_update; UPDATE audit_log SET amount = 1 WHERE id = 2;";
            command.ExecuteNonQuery();
        }
        // Verify then reports the chain as broken and names row 2 as the first broken entry.
        var verification = shop.Database.Audit.Verify(manager);
        Assert.False(verification.IsIntact);
        Assert.Equal(2, verification.FirstBrokenId);
    }

    [Fact]
    public void Store_settings_are_saved_and_read_back()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        // No settings exist until the first update.
        Assert.Null(shop.Database.StoreSettings.Get());
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // The shop name is stored trimmed and the logo bytes are kept unchanged.
        shop.Database.StoreSettings.Update(manager, new StoreSettings(" Nile Shop ", "0912", "Thanks", png));
        var saved = shop.Database.StoreSettings.Get()!;
        Assert.Equal("Nile Shop", saved.ShopName);
        Assert.Equal(png, saved.LogoPng);
        // A logo one byte over StoreSettingsRules.MaxImageBytes is refused by the StoreSettings
        // constructor itself, before anything is saved.
        Assert.Throws<ArgumentException>(() => new StoreSettings("Shop", null, null, new byte[StoreSettingsRules.MaxImageBytes + 1]));
    }

    [Fact]
    public void Licence_stores_report_missing_damaged_and_refuse_unsigned_content()
    {
        // Only the empty folder is made here, since the licence stores need no database.
        using var shop = new TempShop(create: false);
        var device = DeviceFingerprint.Compute("machine-a");
        var now = DateTimeOffset.UtcNow;
        // With no licence files, both stores report Missing, and installing unreadable content
        // throws InvalidDataException.
        Assert.Equal(LicenseStatus.Missing, LicenseStore.Status(shop.Path, device, now));
        Assert.Equal(ServerLicenseStatus.Missing, ServerLicenseStore.Status(shop.Path, device, now));
        Assert.Throws<InvalidDataException>(() => LicenseStore.Install(shop.Path, [1, 2, 3]));
        Assert.Throws<InvalidDataException>(() => ServerLicenseStore.Install(shop.Path, "not-a-licence"));

        // Files that exist but cannot be read give a different status from absent ones: Damaged
        // for the device licence and Invalid for the server licence.
        File.WriteAllText(LicenseStore.PathFor(shop.Path), "garbage");
        File.WriteAllText(ServerLicenseStore.PathFor(shop.Path), "garbage");
        Assert.Equal(LicenseStatus.Damaged, LicenseStore.Status(shop.Path, device, now));
        Assert.Equal(ServerLicenseStatus.Invalid, ServerLicenseStore.Status(shop.Path, device, now));
    }
}
