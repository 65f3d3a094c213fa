/*
 * Drives the expenses, cash, reports and audit view models over a ShopServices fixture, each
 * through a new local service. Amounts are stored in piasters and shown as pound text, so 35,000
 * appears as "350". The tests cover category upkeep, expenses in pounds and in dirhams, and
 * reversals that can be applied only once. They also cover cash counts and the day report's
 * totals. The last test checks the audit list and a chain check that names the altered row.
 */
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Data;
using Microsoft.Data.Sqlite;

namespace Brimelor.Tests.App;

public class MoneyScreensTests
{
    /// <summary>
    /// Each call builds a separate view model and service. This is how the stale second view of the
    /// day's expenses is made later.
    /// </summary>
    private static ExpensesViewModel Expenses(ShopServices services) =>
        new(new LocalExpensesService(services.Gate, services.Session, services.Clock), services.Rates(), services.User);

    private static CashViewModel Cash(ShopServices services) =>
        new(new LocalCashService(services.Gate, services.Session, services.Clock), services.User);

    [Fact]
    public async Task Expense_category_is_added_with_its_kind_renamed_and_archived()
    {
        using var services = new ShopServices();
        var expenses = Expenses(services);
        expenses.CategoryNameText = "Rent";
        expenses.CategoryKind = ExpenseKind.Recurring;
        await expenses.AddCategoryCommand.ExecuteAsync(null);
        var category = Assert.Single(expenses.ManagedCategories);
        Assert.Equal(ExpenseKind.Recurring, category.Kind);

        expenses.SelectedManagedCategory = category;
        expenses.CategoryNameText = "Shop rent";
        await expenses.RenameCategoryCommand.ExecuteAsync(null);
        expenses.SelectedManagedCategory = expenses.ManagedCategories[0];
        await expenses.ArchiveCategoryCommand.ExecuteAsync(null);
        Assert.Equal(("Shop rent", true), (expenses.ManagedCategories[0].Name, expenses.ManagedCategories[0].IsArchived));
        // The archived category stays in ManagedCategories, marked as archived, while Categories
        // no longer lists it.
        Assert.Empty(expenses.Categories);
    }

    [Fact]
    public async Task Pound_expense_lowers_expected_cash_and_its_reversal_restores_it_once()
    {
        using var services = new ShopServices();
        var category = services.Shop.Database.Expenses.AddCategory(services.Session, "Tea", ExpenseKind.Incidental);
        var expenses = Expenses(services);
        await expenses.LoadAsync();
        expenses.SelectedCategoryId = category.Id;
        // A 40-pound expense paid from the cashbox brings the expected cash down from 0 to -40.
        expenses.AmountText = "40";
        await expenses.RecordCommand.ExecuteAsync(null);
        var cash = Cash(services);
        await cash.ShowPositionCommand.ExecuteAsync(null);
        Assert.Equal("-40", cash.ExpectedText);

        // No dirham rate has been recorded yet, so this expense is refused, and the pound expense
        // stays the only one for the day.
        expenses.IsDirhams = true;
        expenses.AmountText = "10";
        await expenses.RecordCommand.ExecuteAsync(null);
        Assert.Equal(Strings.DirhamRateMissing, expenses.Error);

        expenses.SelectedExpense = Assert.Single(expenses.DayExpenses);
        await expenses.ReverseCommand.ExecuteAsync(null);
        await cash.ShowPositionCommand.ExecuteAsync(null);
        // The reversal brings expected cash back to 0.
        Assert.Equal("0", cash.ExpectedText);
        var stale = Expenses(services);
        await stale.LoadAsync();
        // The second view picks the original expense, not its reversal entry. Reversing it again
        // is refused.
        stale.SelectedExpense = stale.DayExpenses.First(e => !e.IsReversal);
        await stale.ReverseCommand.ExecuteAsync(null);
        Assert.Equal(Strings.EntryAlreadyReversed, stale.Error);
    }

    [Fact]
    public async Task Dirham_expense_uses_todays_rate()
    {
        using var services = new ShopServices();
        var category = services.Shop.Database.Expenses.AddCategory(services.Session, "Freight", ExpenseKind.Fixed);
        // With a rate of 1,500, 10 dirhams (1,000 fils) are converted by the same helper the
        // assertion uses.
        await services.Rates().RecordAsync(1_500);
        var expenses = Expenses(services);
        await expenses.LoadAsync();
        expenses.SelectedCategoryId = category.Id;
        expenses.IsDirhams = true;
        expenses.AmountText = "10";
        await expenses.RecordCommand.ExecuteAsync(null);
        Assert.Equal(Money.FormatPounds(CurrencyConversion.FilsToPiasters(1_000, 1_500)), Assert.Single(expenses.DayExpenses).AmountText);
    }

    [Fact]
    public async Task Count_records_the_difference_and_owner_withdrawal_is_reversed()
    {
        using var services = new ShopServices();
        var cash = Cash(services);
        // A deposit of 100 and a withdrawal of 30 leave 70 expected.
        cash.MovementAmountText = "100";
        await cash.DepositCommand.ExecuteAsync(null);
        cash.MovementAmountText = "30";
        await cash.WithdrawCommand.ExecuteAsync(null);
        await cash.ShowPositionCommand.ExecuteAsync(null);
        Assert.Equal("70", cash.ExpectedText);

        // Counting 65 against 70 expected records a difference of -5.
        cash.CountedText = "65";
        await cash.CountCommand.ExecuteAsync(null);
        Assert.Equal("-5", cash.DifferenceText);

        // The withdrawal is picked out by its text, "-30".
        cash.SelectedMovement = cash.DayMovements.Single(m => m.AmountText == "-30");
        await cash.ReverseMovementCommand.ExecuteAsync(null);
        Assert.Null(cash.Error);
        await cash.ShowPositionCommand.ExecuteAsync(null);
        Assert.Equal("95", cash.ExpectedText); // the count of 65, then the withdrawal undone
        Assert.Equal(3, cash.DayMovements.Count);
    }

    [Fact]
    public async Task Day_report_after_a_sale_and_an_expense()
    {
        using var services = new ShopServices();
        // The stocked item sells at 350 pounds. The report below gives a profit of 150 on it.
        var item = services.Stock();
        await services.Sales().PostAsync([new SaleLineRequest(item.ItemId, 1, 35_000)], 0);
        var category = services.Shop.Database.Expenses.AddCategory(services.Session, "Tea", ExpenseKind.Incidental);
        services.Shop.Database.Expenses.Record(services.Session, ExpenseRequest.InPounds(category.Id, 1_000, PaymentSource.Cashbox, null));

        var expensesService = new LocalExpensesService(services.Gate, services.Session, services.Clock);
        var reports = new ReportsViewModel(new LocalReportsService(services.Gate, services.Session, services.Clock), expensesService, services.User);
        await reports.LoadAsync();
        // The expense of 1,000 piasters shows as 10. Net profit is 150 - 10 = 140, and cash net is
        // 350 - 10 = 340.
        Assert.Equal(("350", "150", "10", "140"), (reports.SalesNetText, reports.SalesProfitText, reports.ExpensesText, reports.NetProfitText));
        Assert.Equal("340", reports.CashNetText);
        Assert.Equal(("Tea", "10"), (reports.ExpensesByCategory[0].CategoryName, reports.ExpensesByCategory[0].AmountText));
        Assert.Contains(reports.MonthlyDays, d => d.NetProfitText == "140");
    }

    [Fact]
    public async Task Audit_lists_todays_entries_and_the_chain_check_finds_an_altered_row()
    {
        using var services = new ShopServices();
        var item = services.Stock();
        await services.Sales().PostAsync([new SaleLineRequest(item.ItemId, 1, 35_000)], 0);
        var cash = Cash(services);
        // The sale leaves 350 expected, so counting 340 records -10 in the audit.
        cash.CountedText = "340";
        await cash.CountCommand.ExecuteAsync(null);
        var audit = new AuditViewModel(new LocalAuditService(services.Gate, services.Session, services.Clock),
            new LocalUsersService(services.Gate, services.Session), services.User);
        await audit.LoadAsync();
        var sale = audit.Lines.Single(l => l.ActionText == AuditLabels.For(AuditAction.Sale));
        Assert.Equal(("Owner", "350"), (sale.ActorName, sale.AmountText));
        Assert.Equal("-10", audit.Lines.Single(l => l.ActionText == AuditLabels.For(AuditAction.CashCounted)).AmountText);
        // A user-created entry carries no amount, so its text is empty.
        Assert.Equal(string.Empty, audit.Lines.Single(l => l.ActionText == AuditLabels.For(AuditAction.UserCreated)).AmountText);

        await audit.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Strings.AuditIntact, audit.Lines.Count), audit.VerifyText);
        await services.Gate.RunAsync(db =>
        {
            var connection = TempShop.ConnectionOf(db);
            using var command = connection.CreateCommand();
            // The trigger is dropped first so the row can be changed in place. The check must then
            // report row 3 as tampered.
            command.CommandText = "DROP TRIGGER audit_log_no_update; UPDATE audit_log SET detail = 'x' WHERE id = 3;";
            command.ExecuteNonQuery();
        });
        await audit.VerifyCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Strings.AuditTampered, 3), audit.VerifyText);
    }
}
