/*
 * Builds a daily or monthly business report by reading every ledger row stamped inside the period
 * from SQLite in one LedgerTransaction.Read callback, then passing the lists to BusinessReports.
 * Public overloads check that the session is open before reading, and authorize ViewReports on the
 * same connection that then runs the queries. The internal overloads skip both checks. ReadRows
 * turns the period into a half-open range of Unix milliseconds and runs one query per kind of row.
 * Any ArgumentException or KeyNotFoundException raised while building the report becomes an
 * InvalidDataException with a fixed message.
 */
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>Computes daily and monthly reports from the stored ledger rows.</summary>
public sealed class ReportReader
{
    /// <summary>
    /// Shared text for every failure turned into InvalidDataException by Inconsistent.
    /// </summary>
    private const string InconsistentMessage =
        "A stored ledger entry is not consistent; the database may be damaged.";

    private readonly BrimelorDatabase _database;

    /// <summary>
    /// Only code inside this assembly can create a reader. All its queries go through the given
    /// database instance.
    /// </summary>
    internal ReportReader(BrimelorDatabase database) { _database = database; }

    public DailyReport Daily(UserSession session, DateOnly businessDay)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The session check runs before any read callback opens. Authorization then runs inside
        // the callback on the connection that reads the rows.
        UserDirectory.RequireOpenSession(_database, session);
        var rows = LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewReports);
            var period = BusinessCalendar.Day(businessDay);
            return ReadRows(connection, period);
        });
        // The report is built after LedgerTransaction.Read has returned, so failures here come
        // from combining the rows, not from the queries. Derived exceptions such as
        // ArgumentNullException are caught too, and the original exception is not kept as an inner
        // exception.
        try
        {
            return BusinessReports.Daily(businessDay, rows.Sales, rows.Expenses, rows.Movements,
                                         rows.Counts, rows.Categories, rows.Payments);
        }
        catch (ArgumentException) { throw Inconsistent(); }
        catch (KeyNotFoundException) { throw Inconsistent(); }
    }

    /// <summary>Report without a session check, for callers inside this assembly.</summary>
    internal DailyReport Daily(DateOnly businessDay)
    {
        // No session or permission check is made here. The period is computed before the read
        // callback rather than inside it.
        var period = BusinessCalendar.Day(businessDay);
        var rows = LedgerTransaction.Read(_database, connection => ReadRows(connection, period));
        try
        {
            return BusinessReports.Daily(businessDay, rows.Sales, rows.Expenses, rows.Movements,
                                         rows.Counts, rows.Categories, rows.Payments);
        }
        catch (ArgumentException) { throw Inconsistent(); }
        catch (KeyNotFoundException) { throw Inconsistent(); }
    }

    public MonthlyReport Monthly(UserSession session, int year, int month)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);
        var rows = LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewReports);
            // The month is only turned into a period after authorization has passed inside the
            // callback.
            var period = BusinessCalendar.Month(year, month);
            return ReadRows(connection, period);
        });
        try
        {
            return BusinessReports.Monthly(year, month, rows.Sales, rows.Expenses, rows.Movements,
                                           rows.Counts, rows.Categories, rows.Payments);
        }
        catch (ArgumentException) { throw Inconsistent(); }
        catch (KeyNotFoundException) { throw Inconsistent(); }
    }

    internal MonthlyReport Monthly(int year, int month)
    {
        var period = BusinessCalendar.Month(year, month);
        var rows = LedgerTransaction.Read(_database, connection => ReadRows(connection, period));
        try
        {
            return BusinessReports.Monthly(year, month, rows.Sales, rows.Expenses, rows.Movements,
                                           rows.Counts, rows.Categories, rows.Payments);
        }
        catch (ArgumentException) { throw Inconsistent(); }
        catch (KeyNotFoundException) { throw Inconsistent(); }
    }

    private static ReportRows ReadRows(SqliteConnection connection, BusinessPeriod period)
    {
        // Both bounds use the same millisecond scale as the *_utc_ms columns. Each query keeps
        // rows with time >= start and < end. For a period from 0 to 86,400,000, a row at exactly
        // 86,400,000 is left for the next period.
        var start = period.StartUtc.ToUnixTimeMilliseconds();
        var end = period.EndUtc.ToUnixTimeMilliseconds();
        var sales = new List<SaleLedgerEntry>();
        // Invoices without a payment row are given the method 'cash' by the LEFT JOIN and
        // COALESCE.
        using (var query = PeriodCommand(connection, """
            SELECT i.id, i.created_at_utc_ms, i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,
                   COALESCE(p.method, 'cash')
            FROM invoices AS i LEFT JOIN invoice_payments AS p ON p.invoice_id = i.id
            WHERE i.created_at_utc_ms >= $start AND i.created_at_utc_ms < $end ORDER BY i.id;
            """, start, end))
        using (var reader = query.ExecuteReader())
        {
            while (reader.Read()) sales.Add(CashLedger.ReadSaleRow(reader, isVoid: false));
        }
        // Voids are chosen by when they were voided, not by the invoice date. Their payment method
        // is looked up through the voided invoice's id. Void rows are appended to the same sales
        // list after the invoices.
        using (var query = PeriodCommand(connection, """
            SELECT v.id, v.voided_at_utc_ms, v.subtotal, v.discount, v.total_amount, v.total_cost, v.total_profit,
                   COALESCE(p.method, 'cash')
            FROM invoice_voids AS v LEFT JOIN invoice_payments AS p ON p.invoice_id = v.invoice_id
            WHERE v.voided_at_utc_ms >= $start AND v.voided_at_utc_ms < $end ORDER BY v.id;
            """, start, end))
        using (var reader = query.ExecuteReader())
        {
            while (reader.Read()) sales.Add(CashLedger.ReadSaleRow(reader, isVoid: true));
        }

        var expenses = new List<Expense>();
        // The self-join puts in r.id the id of any expense whose reverses_id points at this row,
        // or NULL when none does. The reversing row is not date-filtered, so it is found even if
        // it lies outside the period.
        using (var query = PeriodCommand(connection, """
            SELECT e.id, e.category_id, e.created_at_utc_ms, e.amount, e.source,
                   e.amount_fils, e.piasters_per_dirham, e.note, e.reverses_id, r.id
            FROM expenses AS e
            LEFT JOIN expenses AS r ON r.reverses_id = e.id
            WHERE e.created_at_utc_ms >= $start AND e.created_at_utc_ms < $end
            ORDER BY e.id;
            """, start, end))
        using (var reader = query.ExecuteReader())
        {
            while (reader.Read()) expenses.Add(ExpenseLedger.ReadExpenseRow(reader));
        }

        var movements = new List<CashMovement>();
        // Uses the same reversal self-join as expenses, with r likewise not limited to the period.
        using (var query = PeriodCommand(connection, """
            SELECT m.id, m.created_at_utc_ms, m.kind, m.amount, m.note, m.reverses_id, r.id
            FROM cash_movements AS m
            LEFT JOIN cash_movements AS r ON r.reverses_id = m.id
            WHERE m.created_at_utc_ms >= $start AND m.created_at_utc_ms < $end
            ORDER BY m.id;
            """, start, end))
        using (var reader = query.ExecuteReader())
        {
            while (reader.Read()) movements.Add(CashLedger.ReadMovementRow(reader));
        }

        var counts = new List<CashCount>();
        // Counts are ordered by count time, then id. A count with no cash_count_payments row reads
        // 0 as its last payment id.
        using (var query = PeriodCommand(connection, """
            SELECT c.id, c.counted_at_utc_ms, c.expected, c.counted, c.difference,
                   c.last_invoice_id, c.last_void_id, c.last_expense_id, c.last_movement_id, c.note,
                   COALESCE(cp.last_payment_id, 0)
            FROM cash_counts AS c LEFT JOIN cash_count_payments AS cp ON cp.count_id = c.id
            WHERE c.counted_at_utc_ms >= $start AND c.counted_at_utc_ms < $end
            ORDER BY c.counted_at_utc_ms, c.id;
            """, start, end))
        using (var reader = query.ExecuteReader())
        {
            while (reader.Read()) counts.Add(CashLedger.ReadCountRow(reader));
        }

        var categories = new List<ExpenseCategory>();
        // Categories are not filtered by period; every row, archived or not, is read.
        using (var query = connection.CreateCommand())
        {
            query.CommandText = "SELECT id, name, kind, is_archived FROM expense_categories ORDER BY id;";
            using var reader = query.ExecuteReader();
            while (reader.Read()) categories.Add(ExpenseLedger.ReadCategoryRow(reader));
        }

        // Customer payments use the same millisecond bounds, read through CustomerBook.
        var payments = CustomerBook.ReadPaymentsInPeriod(connection, start, end);
        return new ReportRows(sales, expenses, movements, counts, categories, payments);
    }

    /// <summary>
    /// Binds the period as integer parameters named $start and $end. The caller owns the returned
    /// command and disposes it.
    /// </summary>
    private static SqliteCommand PeriodCommand(SqliteConnection connection, string sql,
                                               long start, long end)
    {
        var query = connection.CreateCommand();
        query.CommandText = sql;
        query.Parameters.Add("$start", SqliteType.Integer).Value = start;
        query.Parameters.Add("$end", SqliteType.Integer).Value = end;
        return query;
    }

    private static InvalidDataException Inconsistent() => new(InconsistentMessage);

    /// <summary>
    /// Carries the six lists out of the read callback to the report builders.
    /// </summary>
    private sealed record ReportRows(
        IReadOnlyList<SaleLedgerEntry> Sales, IReadOnlyList<Expense> Expenses,
        IReadOnlyList<CashMovement> Movements, IReadOnlyList<CashCount> Counts,
        IReadOnlyList<ExpenseCategory> Categories, IReadOnlyList<CustomerPayment> Payments);
}
