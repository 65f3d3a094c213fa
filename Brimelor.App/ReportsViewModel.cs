/*
 * Loads today's report and this month's per-day report for a reports screen and turns their
 * amounts and days into display rows. The constructor and LoadAsync both check the ViewReports
 * permission; without it only Error is set and no service is called. LoadAsync fetches the daily
 * report, then the expense categories used to name its per-category amounts, then the monthly
 * report, in that order. Any exception stops the remaining steps and becomes Error, and IsBusy is
 * cleared in every case.
 */
using System.Globalization;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Brimelor.App;

/// <summary>Expenses per category as displayed.</summary>
public sealed record CategoryExpenseRow(string CategoryName, string AmountText);

/// <summary>One report day as displayed (yyyy-MM-dd).</summary>
public sealed record DailyProfitRow(
    string DayText,
    string SalesProfitText,
    string ExpensesText,
    string NetProfitText);

public sealed partial class ReportsViewModel : ObservableObject, IScreenLoad
{
    private readonly IReportsService _reports;
    private readonly IExpensesService _expenses;
    private readonly CurrentUser? _currentUser;

    /// <summary>
    /// currentUser may be omitted; when it is null CanViewReports is false, so the screen starts
    /// with the permission message.
    /// </summary>
    public ReportsViewModel(IReportsService reports, IExpensesService expenses, CurrentUser? currentUser = null)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(expenses);
        _reports = reports;
        _expenses = expenses;
        _currentUser = currentUser;
        if (!CanViewReports)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
        }
    }

    public bool CanViewReports => _currentUser?.Allows(Permission.ViewReports) ?? false;

    [ObservableProperty] private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpensesEmpty))]
    [NotifyPropertyChangedFor(nameof(IsMonthlyEmpty))]
    private bool _isBusy;

    [ObservableProperty] private string _salesNetText = string.Empty;
    [ObservableProperty] private string _salesProfitText = string.Empty;
    [ObservableProperty] private string _expensesText = string.Empty;
    [ObservableProperty] private string _netProfitText = string.Empty;
    [ObservableProperty] private string _cashNetText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExpensesEmpty))]
    private IReadOnlyList<CategoryExpenseRow> _expensesByCategory = Array.Empty<CategoryExpenseRow>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonthlyEmpty))]
    private IReadOnlyList<DailyProfitRow> _monthlyDays = Array.Empty<DailyProfitRow>();

    /// <summary>
    /// Both empty flags stay false while IsBusy is true, so an empty-state message is not shown
    /// mid-load; IsBusy notifies both so they are re-evaluated when loading ends.
    /// </summary>
    public bool IsExpensesEmpty => !IsBusy && ExpensesByCategory.Count == 0;
    public bool IsMonthlyEmpty => !IsBusy && MonthlyDays.Count == 0;

    public async Task LoadAsync()
    {
        if (!CanViewReports)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        try
        {
            IsBusy = true;
            Error = null;

            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow raise change notifications there.
            DailyReport daily = await _reports.DailyAsync().ConfigureAwait(true);
            SalesNetText = Money.FormatPounds(daily.Profit.NetSales);
            SalesProfitText = Money.FormatPounds(daily.Profit.SalesProfit);
            ExpensesText = Money.FormatPounds(daily.Profit.Expenses);
            NetProfitText = Money.FormatPounds(daily.Profit.NetProfit);
            CashNetText = Money.FormatPounds(daily.Cash.NetChange);

            IReadOnlyList<ExpenseCategory> categories = await _expenses.CategoriesAsync().ConfigureAwait(true);
            // ToDictionary throws on a duplicate category Id, which ends the load through the
            // catch below.
            var categoryNames = categories.ToDictionary(category => category.Id, category => category.Name);
            ExpensesByCategory = daily.Profit.ExpensesByCategory
                .Select(amount =>
                {
                    // An amount whose category Id has no match keeps an empty name instead of
                    // failing the load.
                    categoryNames.TryGetValue(amount.CategoryId, out string? name);
                    return new CategoryExpenseRow(name ?? string.Empty, Money.FormatPounds(amount.Amount));
                })
                .ToList();

            MonthlyReport monthly = await _reports.MonthlyAsync().ConfigureAwait(true);
            MonthlyDays = monthly.Days
                .Select(day => new DailyProfitRow(
                    day.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Money.FormatPounds(day.SalesProfit),
                    Money.FormatPounds(day.Expenses),
                    Money.FormatPounds(day.NetProfit)))
                .ToList();
        }
        catch (Exception exception)
        {
            // Values set by steps that finished before the failure stay displayed alongside the
            // error.
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
