/*
 * Builds daily and monthly business reports from sale, expense, cash movement, cash count, expense
 * category and optional customer payment rows. Each public builder first checks the lists for null
 * and derives the period from BusinessCalendar. It then has ReportRows.Validate reject null rows,
 * rows outside the period, repeated ids and unknown expense categories before any totals are
 * taken. Profit then sums sales and classifies expenses, and Cash combines CashEffects with count
 * differences; Monthly also splits sales profit and expenses into one bucket per day. All sums use
 * checked arithmetic, so a total that overflows throws OverflowException instead of wrapping.
 */
namespace Brimelor.Core;

/// <summary>
/// Cash-side totals of a period; as BusinessReports.Cash builds it, NetChange is the plain sum of
/// the other seven amounts.
/// </summary>
public sealed class CashFlowSummary
{
    internal CashFlowSummary(long sales, long voids, long cashboxExpenses, long ownerDeposits, long ownerWithdrawals, long countDifferences, long netChange, long customerPayments = 0)
    {
        CustomerPayments = customerPayments; Sales = sales; Voids = voids; CashboxExpenses = cashboxExpenses; OwnerDeposits = ownerDeposits; OwnerWithdrawals = ownerWithdrawals; CountDifferences = countDifferences; NetChange = netChange;
    }
    public long Sales { get; }
    public long Voids { get; }
    public long CashboxExpenses { get; }
    public long OwnerDeposits { get; }
    public long OwnerWithdrawals { get; }
    public long CountDifferences { get; }
    public long CustomerPayments { get; }
    public long NetChange { get; }
}
public sealed record CategoryAmount(long CategoryId, long Amount);
/// <summary>
/// One day of a monthly report, where Monthly sets NetProfit to SalesProfit minus Expenses, e.g.
/// 900 - 250 = 650.
/// </summary>
public sealed record DailyProfit(DateOnly Day, long SalesProfit, long Expenses, long NetProfit);

public sealed class DailyReport
{
    internal DailyReport(DateOnly day, BusinessPeriod period, ProfitSummary profit, CashFlowSummary cash, IReadOnlyList<CashCount> counts)
    { Day = day; Period = period; Profit = profit; Cash = cash; Counts = counts; }
    public DateOnly Day { get; }
    public BusinessPeriod Period { get; }
    public ProfitSummary Profit { get; }
    public CashFlowSummary Cash { get; }
    public IReadOnlyList<CashCount> Counts { get; }
}

public sealed class MonthlyReport
{
    internal MonthlyReport(int year, int month, BusinessPeriod period, ProfitSummary profit, CashFlowSummary cash, IReadOnlyList<DailyProfit> days)
    { Year = year; Month = month; Period = period; Profit = profit; Cash = cash; Days = days; }
    public int Year { get; }
    public int Month { get; }
    public BusinessPeriod Period { get; }
    public ProfitSummary Profit { get; }
    public CashFlowSummary Cash { get; }
    public IReadOnlyList<DailyProfit> Days { get; }
}

/// <summary>
/// As Profit builds it, ExpensesFixed, ExpensesRecurring and ExpensesIncidental split Expenses with
/// no overlap, ExpensesByCategory sums to the same total, and NetProfit is SalesProfit minus
/// Expenses.
/// </summary>
public sealed class ProfitSummary
{
    internal ProfitSummary(int invoiceCount, int voidCount, long subtotal, long discount, long netSales, long costOfSales, long salesProfit, long expenses, long expensesFixed, long expensesRecurring, long expensesIncidental, IReadOnlyList<CategoryAmount> expensesByCategory, long netProfit)
    {
        InvoiceCount = invoiceCount; VoidCount = voidCount; Subtotal = subtotal; Discount = discount; NetSales = netSales; CostOfSales = costOfSales; SalesProfit = salesProfit; Expenses = expenses; ExpensesFixed = expensesFixed; ExpensesRecurring = expensesRecurring; ExpensesIncidental = expensesIncidental; ExpensesByCategory = expensesByCategory; NetProfit = netProfit;
    }
    public int InvoiceCount { get; }
    public int VoidCount { get; }
    public long Subtotal { get; }
    public long Discount { get; }
    public long NetSales { get; }
    public long CostOfSales { get; }
    public long SalesProfit { get; }
    public long Expenses { get; }
    public long ExpensesFixed { get; }
    public long ExpensesRecurring { get; }
    public long ExpensesIncidental { get; }
    public IReadOnlyList<CategoryAmount> ExpensesByCategory { get; }
    public long NetProfit { get; }
}

public static class BusinessReports
{
    /// <summary>
    /// A null payments list counts as no payments. Every check runs before any total is taken, so a
    /// bad row throws ArgumentException or KeyNotFoundException and no partial report is returned.
    /// </summary>
    public static DailyReport Daily(DateOnly day,
        IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses,
        IReadOnlyList<CashMovement> movements, IReadOnlyList<CashCount> counts,
        IReadOnlyList<ExpenseCategory> categories, IReadOnlyList<CustomerPayment>? payments = null)
    {
        ReportRows.RequireLists(sales, expenses, movements, counts, categories);
        var period = BusinessCalendar.Day(day);
        var categoryById = ReportRows.Validate(period, sales, expenses, movements, counts, categories);
        var profit = Profit(sales, expenses, categoryById);
        var cash = Cash(sales, expenses, movements, counts, RequirePayments(period, payments));
        // Counts come back sorted by counting instant, with Id breaking ties, so the order is the
        // same whatever order the caller passed them in.
        var orderedCounts = counts.OrderBy(c => c.CountedAtUtc.UtcTicks).ThenBy(c => c.Id).ToArray();
        return new DailyReport(day, period, profit, cash, Array.AsReadOnly(orderedCounts));
    }

    /// <summary>
    /// Applies the same checks and totals as Daily to a whole month, and adds a per-day list with
    /// one entry for every day of the period.
    /// </summary>
    public static MonthlyReport Monthly(int year, int month,
        IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses,
        IReadOnlyList<CashMovement> movements, IReadOnlyList<CashCount> counts,
        IReadOnlyList<ExpenseCategory> categories, IReadOnlyList<CustomerPayment>? payments = null)
    {
        ReportRows.RequireLists(sales, expenses, movements, counts, categories);
        var period = BusinessCalendar.Month(year, month);
        var categoryById = ReportRows.Validate(period, sales, expenses, movements, counts, categories);
        var profit = Profit(sales, expenses, categoryById);
        var cash = Cash(sales, expenses, movements, counts, RequirePayments(period, payments));

        int first = period.FirstDay.DayNumber;
        var salesProfitByDay = new long[period.DayCount];
        var expensesByDay = new long[period.DayCount];
        foreach (var sale in sales)
        {
            // The ordinal is the day's offset from the first day of the period, e.g. a sale on the
            // third day gives 2. Validate has already rejected timestamps outside the period
            // before this loop runs.
            int ordinal = BusinessCalendar.DayOf(sale.AtUtc).DayNumber - first;
            salesProfitByDay[ordinal] = checked(salesProfitByDay[ordinal] + sale.TotalProfit);
        }
        foreach (var expense in expenses)
        {
            int ordinal = BusinessCalendar.DayOf(expense.CreatedAtUtc).DayNumber - first;
            expensesByDay[ordinal] = checked(expensesByDay[ordinal] + expense.Amount);
        }
        // Days without rows still get an entry with zeros, so a 30-day period always yields 30
        // DailyProfit rows.
        var days = new DailyProfit[period.DayCount];
        for (int i = 0; i < days.Length; i++)
        {
            days[i] = new DailyProfit(period.FirstDay.AddDays(i), salesProfitByDay[i], expensesByDay[i],
                checked(salesProfitByDay[i] - expensesByDay[i]));
        }
        return new MonthlyReport(year, month, period, profit, cash, Array.AsReadOnly(days));
    }

    /// <summary>
    /// Sums every sale field and every expense in a single pass over each list. The categoryById
    /// map must come from Validate, because the lookup below throws for an id that is not in it.
    /// </summary>
    private static ProfitSummary Profit(IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses, Dictionary<long, ExpenseCategory> categoryById)
    {
        int invoices = 0, voids = 0;
        long subtotal = 0, discount = 0, net = 0, cost = 0, profit = 0;
        foreach (var sale in sales)
        {
            // Voids are counted apart from invoices, but the amounts of both kinds are added into
            // the same sums below.
            if (sale.IsVoid) voids = checked(voids + 1); else invoices = checked(invoices + 1);
            subtotal = checked(subtotal + sale.Subtotal);
            discount = checked(discount + sale.Discount);
            net = checked(net + sale.TotalAmount);
            cost = checked(cost + sale.TotalCost);
            profit = checked(profit + sale.TotalProfit);
        }

        long totalExpenses = 0, fixedExpenses = 0, recurringExpenses = 0, incidentalExpenses = 0;
        var byCategory = new SortedDictionary<long, long>();
        foreach (var expense in expenses)
        {
            totalExpenses = checked(totalExpenses + expense.Amount);
            // Validation guarantees every expense points to a category.
            var category = categoryById[expense.CategoryId];
            // The default branch collects Incidental and any other kind value, so every expense
            // lands in exactly one of the three buckets.
            switch (category.Kind)
            {
                case ExpenseKind.Fixed: fixedExpenses = checked(fixedExpenses + expense.Amount); break;
                case ExpenseKind.Recurring: recurringExpenses = checked(recurringExpenses + expense.Amount); break;
                default: incidentalExpenses = checked(incidentalExpenses + expense.Amount); break;
            }
            // The sorted dictionary gives a breakdown ordered by category id. For example, 5 and 4
            // in category 7 plus 3 in category 2 yields [(2, 3), (7, 9)].
            byCategory[expense.CategoryId] = checked(byCategory.GetValueOrDefault(expense.CategoryId) + expense.Amount);
        }
        var breakdown = byCategory.Select(p => new CategoryAmount(p.Key, p.Value)).ToArray();

        // Net profit is sales profit minus all expenses, e.g. 1200 - 500 = 700, and it may be
        // negative.
        return new ProfitSummary(invoices, voids, subtotal, discount, net, cost, profit,
            totalExpenses, fixedExpenses, recurringExpenses, incidentalExpenses, Array.AsReadOnly(breakdown), checked(profit - totalExpenses));
    }

    /// <summary>
    /// Returns an empty list for null. Otherwise each payment must fall in the half-open range from
    /// StartUtc to EndUtc, so an instant equal to EndUtc is rejected. Null entries and repeated ids
    /// throw the same ArgumentException, and the caller's list itself is returned.
    /// </summary>
    private static IReadOnlyList<CustomerPayment> RequirePayments(BusinessPeriod period, IReadOnlyList<CustomerPayment>? payments)
    {
        if (payments == null) return [];
        var seen = new HashSet<long>();
        foreach (var payment in payments)
            if (payment == null || payment.AtUtc < period.StartUtc || payment.AtUtc >= period.EndUtc || !seen.Add(payment.Id))
                throw new ArgumentException("A payment is null, outside the period, or repeated.", nameof(payments));
        return payments;
    }

    private static CashFlowSummary Cash(IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses, IReadOnlyList<CashMovement> movements, IReadOnlyList<CashCount> counts, IReadOnlyList<CustomerPayment> payments)
    {
        var effects = CashEffects.Of(sales, expenses, movements, payments);
        long differences = 0;
        foreach (var count in counts) differences = checked(differences + count.Difference);
        // Components are added as given and none is subtracted here, so whether one lowers the net
        // depends on the sign CashEffects.Of or the count's Difference gives it.
        long net = checked(effects.Sales + effects.Voids + effects.CashboxExpenses + effects.OwnerDeposits + effects.OwnerWithdrawals + differences + effects.CustomerPayments);
        return new CashFlowSummary(effects.Sales, effects.Voids, effects.CashboxExpenses, effects.OwnerDeposits, effects.OwnerWithdrawals, differences, net, effects.CustomerPayments);
    }
}

/// <summary>
/// Input checks shared by both report builders, run before any totals are computed.
/// </summary>
internal static class ReportRows
{
    internal static void RequireLists(IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses, IReadOnlyList<CashMovement> movements, IReadOnlyList<CashCount> counts, IReadOnlyList<ExpenseCategory> categories)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(expenses);
        ArgumentNullException.ThrowIfNull(movements);
        ArgumentNullException.ThrowIfNull(counts);
        ArgumentNullException.ThrowIfNull(categories);
    }

    /// <summary>
    /// Checks each list in turn, testing each row for null before reading its fields. It returns
    /// the categories keyed by id, which Profit uses for its lookups.
    /// </summary>
    internal static Dictionary<long, ExpenseCategory> Validate(BusinessPeriod period, IReadOnlyList<SaleLedgerEntry> sales, IReadOnlyList<Expense> expenses, IReadOnlyList<CashMovement> movements, IReadOnlyList<CashCount> counts, IReadOnlyList<ExpenseCategory> categories)
    {
        var invoiceIds = new HashSet<long>();
        var voidIds = new HashSet<long>();
        foreach (var sale in sales)
        {
            Require(sale, nameof(sales));
            RequireInPeriod(period, sale.AtUtc, sale.IsVoid ? "Void" : "Invoice", sale.Id, nameof(sales));
            // Invoices and voids keep separate id sets, so an invoice and a void may share an id,
            // but two invoices or two voids may not.
            RequireUnique(sale.IsVoid ? voidIds : invoiceIds, sale.Id, sale.IsVoid ? "Void" : "Invoice", nameof(sales));
        }
        var expenseIds = new HashSet<long>();
        foreach (var expense in expenses)
        {
            Require(expense, nameof(expenses));
            RequireInPeriod(period, expense.CreatedAtUtc, "Expense", expense.Id, nameof(expenses));
            RequireUnique(expenseIds, expense.Id, "Expense", nameof(expenses));
        }
        var movementIds = new HashSet<long>();
        foreach (var movement in movements)
        {
            Require(movement, nameof(movements));
            RequireInPeriod(period, movement.CreatedAtUtc, "Movement", movement.Id, nameof(movements));
            RequireUnique(movementIds, movement.Id, "Movement", nameof(movements));
        }
        var countIds = new HashSet<long>();
        foreach (var count in counts)
        {
            Require(count, nameof(counts));
            RequireInPeriod(period, count.CountedAtUtc, "Count", count.Id, nameof(counts));
            RequireUnique(countIds, count.Id, "Count", nameof(counts));
        }
        var categoryById = new Dictionary<long, ExpenseCategory>();
        foreach (var category in categories)
        {
            Require(category, nameof(categories));
            if (!categoryById.TryAdd(category.Id, category))
                throw new ArgumentException($"Category {category.Id} appears more than once.", nameof(categories));
        }
        // This check runs only after all categories are loaded, so the order of the category list
        // doesn't matter. An unknown category throws KeyNotFoundException rather than
        // ArgumentException.
        foreach (var expense in expenses)
            if (!categoryById.ContainsKey(expense.CategoryId))
                throw new KeyNotFoundException($"Expense {expense.Id} is in unknown category {expense.CategoryId}.");
        return categoryById;
    }

    /// <summary>
    /// A null row is reported against the name of the list that holds it.
    /// </summary>
    private static void Require<T>(T? entry, string paramName) where T : class
    {
        if (entry is null) throw new ArgumentException("The list must not contain null.", paramName);
    }

    private static void RequireInPeriod(BusinessPeriod period, DateTimeOffset atUtc, string kind, long id, string paramName)
    {
        if (!period.Contains(atUtc)) throw new ArgumentException($"{kind} {id} is outside the report period.", paramName);
    }

    private static void RequireUnique(HashSet<long> seen, long id, string kind, string paramName)
    {
        // HashSet.Add returns false for an id already seen, which is what detects the repeat.
        if (!seen.Add(id)) throw new ArgumentException($"{kind} {id} appears more than once.", paramName);
    }
}
