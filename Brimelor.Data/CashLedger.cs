/*
 * Stores and reads the drawer's cash records in SQLite: owner cash movements, their reversals and
 * cash counts. The public write methods check the session, then open a write transaction through
 * LedgerTransaction. Inside it they authorize the user, let the domain types CashMovements or
 * Cashbox compute the entry, insert it and append an audit record, and after commit they read the
 * saved row back. The expected drawer position is rebuilt on every request from the last count's
 * watermark up to the current highest ids of five tables. The internal overloads run the same work
 * without authorization or auditing. Every malformed stored row surfaces as an
 * InvalidDataException.
 */
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Owner corrections and the drawer: manual cash
/// movements, reversal, and cash counts. Every movement and reversal is
/// validated by the domain before storage, then stored within one immediate
/// transaction.
/// </summary>
public sealed class CashLedger
{
    /// <summary>
    /// One shared message for every row that fails to parse or breaks a domain rule, so callers see
    /// a single InvalidDataException text for damaged data.
    /// </summary>
    private const string InconsistentMessage =
        "A stored cash entry is not consistent; the database may be damaged.";

    // --- Schema --------------------------------------------------------------

    internal const string SelectMovementsInPeriodSql = """
        SELECT m.id, m.created_at_utc_ms, m.kind, m.amount, m.note, m.reverses_id, r.id
        FROM cash_movements AS m
        LEFT JOIN cash_movements AS r ON r.reverses_id = m.id
        WHERE m.created_at_utc_ms >= $start AND m.created_at_utc_ms < $end
        ORDER BY m.id;
        """;

    /// <summary>
    /// RETURNING id makes ExecuteScalar yield the new row's id, which Insert returns directly.
    /// </summary>
    private const string InsertMovementSql = """
        INSERT INTO cash_movements (created_at_utc_ms, kind, amount, note, reverses_id)
        VALUES ($createdAt, $kind, $amount, $note, $reversesId)
        RETURNING id;
        """;

    /// <summary>
    /// The self-join adds, as the seventh column, the id of the movement that reverses this one, or
    /// NULL when none does; ReadMovementRow reads it as the reversed-by id.
    /// </summary>
    private const string SelectMovementByIdSql = """
        SELECT m.id, m.created_at_utc_ms, m.kind, m.amount, m.note, m.reverses_id, r.id
        FROM cash_movements AS m
        LEFT JOIN cash_movements AS r ON r.reverses_id = m.id
        WHERE m.id = $id;
        """;

    /// <summary>
    /// The last customer payment id is not a column here; CountWork stores it in
    /// cash_count_payments after this insert returns the count id.
    /// </summary>
    private const string InsertCountSql = """
        INSERT INTO cash_counts
            (counted_at_utc_ms, expected, counted, difference,
             last_invoice_id, last_void_id, last_expense_id, last_movement_id, note)
        VALUES ($countedAt, $expected, $counted, $difference,
                $lastInvoiceId, $lastVoidId, $lastExpenseId, $lastMovementId, $note)
        RETURNING id;
        """;

    /// <summary>
    /// Latest means highest id, not latest counted_at. The LEFT JOIN with COALESCE yields 0 as the
    /// last payment id for a count without a cash_count_payments row.
    /// </summary>
    private const string SelectLastCountSql = """
        SELECT c.id, c.counted_at_utc_ms, c.expected, c.counted, c.difference,
               c.last_invoice_id, c.last_void_id, c.last_expense_id, c.last_movement_id, c.note,
               COALESCE(cp.last_payment_id, 0)
        FROM cash_counts AS c LEFT JOIN cash_count_payments AS cp ON cp.count_id = c.id
        ORDER BY c.id DESC LIMIT 1;
        """;

    /// <summary>
    /// Same column layout as the latest-count query, so ReadCountRow serves both.
    /// </summary>
    private const string SelectCountByIdSql = """
        SELECT c.id, c.counted_at_utc_ms, c.expected, c.counted, c.difference,
               c.last_invoice_id, c.last_void_id, c.last_expense_id, c.last_movement_id, c.note,
               COALESCE(cp.last_payment_id, 0)
        FROM cash_counts AS c LEFT JOIN cash_count_payments AS cp ON cp.count_id = c.id
        WHERE c.id = $id;
        """;

    /// <summary>
    /// The period is half-open (start inclusive, end exclusive), and rows are ordered by counted
    /// time with id as the tiebreaker for counts in the same millisecond.
    /// </summary>
    internal const string SelectCountsInPeriodSql = """
        SELECT c.id, c.counted_at_utc_ms, c.expected, c.counted, c.difference,
               c.last_invoice_id, c.last_void_id, c.last_expense_id, c.last_movement_id, c.note,
               COALESCE(cp.last_payment_id, 0)
        FROM cash_counts AS c LEFT JOIN cash_count_payments AS cp ON cp.count_id = c.id
        WHERE c.counted_at_utc_ms >= $start AND c.counted_at_utc_ms < $end
        ORDER BY c.counted_at_utc_ms, c.id;
        """;

    /// <summary>
    /// COALESCE turns the MAX of an empty table into 0, so this always returns exactly one row of
    /// five ids. For example, with no expenses yet, the third value is 0.
    /// </summary>
    private const string SelectWatermarkSql = """
        SELECT (SELECT COALESCE(MAX(id), 0) FROM invoices),
               (SELECT COALESCE(MAX(id), 0) FROM invoice_voids),
               (SELECT COALESCE(MAX(id), 0) FROM expenses),
               (SELECT COALESCE(MAX(id), 0) FROM cash_movements),
               (SELECT COALESCE(MAX(id), 0) FROM customer_payments);
        """;

    /// <summary>
    /// Invoices without an invoice_payments row are read as cash. The id window is exclusive at
    /// after and inclusive at upTo: with after 40 and upTo 45, invoices 41 to 45 are returned.
    /// </summary>
    private const string SelectInvoicesAfterSql = """
        SELECT i.id, i.created_at_utc_ms, i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,
               COALESCE(p.method, 'cash')
        FROM invoices AS i LEFT JOIN invoice_payments AS p ON p.invoice_id = i.id
        WHERE i.id > $after AND i.id <= $upTo ORDER BY i.id;
        """;

    internal const string SelectInvoicesInPeriodSql = """
        SELECT i.id, i.created_at_utc_ms, i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,
               COALESCE(p.method, 'cash')
        FROM invoices AS i LEFT JOIN invoice_payments AS p ON p.invoice_id = i.id
        WHERE i.created_at_utc_ms >= $start AND i.created_at_utc_ms < $end ORDER BY i.id;
        """;

    /// <summary>
    /// The payment row is joined by the voided invoice's id, so a void carries the method of the
    /// sale it cancels.
    /// </summary>
    private const string SelectVoidsAfterSql = """
        SELECT v.id, v.voided_at_utc_ms, v.subtotal, v.discount, v.total_amount, v.total_cost, v.total_profit,
               COALESCE(p.method, 'cash')
        FROM invoice_voids AS v LEFT JOIN invoice_payments AS p ON p.invoice_id = v.invoice_id
        WHERE v.id > $after AND v.id <= $upTo ORDER BY v.id;
        """;

    internal const string SelectVoidsInPeriodSql = """
        SELECT v.id, v.voided_at_utc_ms, v.subtotal, v.discount, v.total_amount, v.total_cost, v.total_profit,
               COALESCE(p.method, 'cash')
        FROM invoice_voids AS v LEFT JOIN invoice_payments AS p ON p.invoice_id = v.invoice_id
        WHERE v.voided_at_utc_ms >= $start AND v.voided_at_utc_ms < $end ORDER BY v.id;
        """;

    /// <summary>
    /// The column order must match what ExpenseLedger.ReadExpenseRow expects, including the
    /// reversing expense's id from the self-join as the last column.
    /// </summary>
    private const string SelectExpensesAfterSql = """
        SELECT e.id, e.category_id, e.created_at_utc_ms, e.amount, e.source,
               e.amount_fils, e.piasters_per_dirham, e.note, e.reverses_id, r.id
        FROM expenses AS e
        LEFT JOIN expenses AS r ON r.reverses_id = e.id
        WHERE e.id > $after AND e.id <= $upTo
        ORDER BY e.id;
        """;

    /// <summary>
    /// Same columns as the period query, so ReadMovementRow reads both; only the id window differs.
    /// </summary>
    private const string SelectMovementsAfterSql = """
        SELECT m.id, m.created_at_utc_ms, m.kind, m.amount, m.note, m.reverses_id, r.id
        FROM cash_movements AS m
        LEFT JOIN cash_movements AS r ON r.reverses_id = m.id
        WHERE m.id > $after AND m.id <= $upTo
        ORDER BY m.id;
        """;

    /// <summary>
    /// Supplies the shared connection, used for reads outside transactions, and the clock that
    /// stamps every new entry.
    /// </summary>
    private readonly BrimelorDatabase _database;

    internal CashLedger(BrimelorDatabase database)
    {
        _database = database;
    }

    // --- Movements -----------------------------------------------------------

    /// <summary>Records an owner cash adjustment.</summary>
    public CashMovement RecordOwnerMovement(
        UserSession session,
        CashMovementKind kind,
        long amount,
        string? note)
    {
        // The null check and open-session check run before any transaction opens; the permission
        // check runs inside it, against the transaction's connection.
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        // The movement insert and its audit record commit or roll back together, and the lambda's
        // result is the new movement id.
        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.RecordOwnerMovement);
            (long savedId, CashMovementEntry entry) = RecordMovementWork(connection, kind, amount, note);
            // The audit record takes the entry's own timestamp and amount, so it shows the same
            // instant and value as the stored movement.
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.OwnerMovementRecorded, savedId, entry.Amount, null), entry.CreatedAtUtc);
            return savedId;
        });
        // The movement is re-read after commit, so the caller gets the stored row with its
        // reversal link rather than the computed entry.
        return Find(id) ?? throw new InvalidOperationException(
            "The saved cash movement could not be read back.");
    }

    /// <summary>Records an owner cash adjustment without an attributed actor.</summary>
    internal CashMovement RecordOwnerMovement(CashMovementKind kind, long amount, string? note)
    {
        // Same write as the public overload, but with no session, permission check or audit
        // record.
        long id = LedgerTransaction.Write(_database, connection =>
            RecordMovementWork(connection, kind, amount, note).Id);
        return Find(id) ?? throw new InvalidOperationException(
            "The saved cash movement could not be read back.");
    }

    // The CashLedger inside the transaction performs nothing but these
    // statements, so the time it captures is the transaction's.
    private (long Id, CashMovementEntry Entry) RecordMovementWork(
        SqliteConnection connection, CashMovementKind kind, long amount, string? note)
    {
        DateTimeOffset now = _database.Clock.GetUtcNow();
        CashMovementEntry entry = CashMovements.Compute(kind, amount, note, now);
        return (Insert(connection, entry), entry);
    }

    /// <summary>Reverses a movement by new, immutable opposite entry.</summary>
    public CashMovement Reverse(UserSession session, long movementId, string? note)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ReverseOwnerMovement);
            (long savedId, CashMovementEntry entry) = ReverseMovementWork(connection, movementId, note);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.OwnerMovementReversed, savedId, entry.Amount, null), entry.CreatedAtUtc);
            return savedId;
        });
        return Find(id) ?? throw new InvalidOperationException(
            "The saved reversal could not be read back.");
    }

    /// <summary>Reverses a movement without an attributed actor.</summary>
    internal CashMovement Reverse(long movementId, string? note)
    {
        long id = LedgerTransaction.Write(_database, connection =>
            ReverseMovementWork(connection, movementId, note).Id);
        return Find(id) ?? throw new InvalidOperationException(
            "The saved reversal could not be read back.");
    }

    private (long Id, CashMovementEntry Entry) ReverseMovementWork(
        SqliteConnection connection, long movementId, string? note)
    {
        // An unknown id throws KeyNotFoundException, which rolls back the enclosing write
        // transaction before anything is inserted.
        CashMovement original = Find(movementId)
            ?? throw new KeyNotFoundException($"Cash movement {movementId} does not exist.");
        DateTimeOffset now = _database.Clock.GetUtcNow();
        // CashMovements.ComputeReversal builds the opposite entry from the original, so the rules
        // on what may be reversed are decided there, not here.
        CashMovementEntry entry = CashMovements.ComputeReversal(original, note, now);
        return (Insert(connection, entry), entry);
    }

    /// <summary>The movement with the given id, or <see langword="null" />.</summary>
    public CashMovement? Find(long movementId)
    {
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectMovementByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = movementId;
        using SqliteDataReader reader = command.ExecuteReader();
        // Only the first row is read; the self-join can add the reversing movement's id but the id
        // filter selects one movement.
        return reader.Read() ? ReadMovementRow(reader) : null;
    }

    /// <summary>All movements whose instant falls in the business day.</summary>
    public IReadOnlyList<CashMovement> MovementsForDay(DateOnly businessDay)
    {
        // BusinessCalendar.Day maps the local business day to a UTC range, which the query uses as
        // a half-open window in Unix milliseconds.
        BusinessPeriod day = BusinessCalendar.Day(businessDay);
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectMovementsInPeriodSql;
        command.Parameters.Add("$start", SqliteType.Integer).Value =
            day.StartUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$end", SqliteType.Integer).Value =
            day.EndUtc.ToUnixTimeMilliseconds();
        using SqliteDataReader reader = command.ExecuteReader();
        List<CashMovement> movements = [];
        while (reader.Read())
        {
            CashMovement movement = ReadMovementRow(reader);
            // Each returned instant is checked again against the calendar's own Contains, and any
            // row outside the day is treated as damaged data rather than returned.
            if (!day.Contains(movement.CreatedAtUtc))
            {
                throw Inconsistent();
            }
            movements.Add(movement);
        }
        return movements;
    }

    // --- Position and counts -------------------------------------------------

    /// <summary>
    /// The drawer since the latest cash count, derived from the ledgers:
    /// expected only, no count is recorded. Needs
    /// <see cref="Permission.ViewCashPosition" />.
    /// </summary>
    public CashPosition Position(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);
        // Reading inside one transaction keeps the last count, the high-water marks and every
        // ledger query on the same snapshot.
        return LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewCashPosition);
            return ReadPosition(connection);
        });
    }

    /// <summary>Position without an attributed actor.</summary>
    internal CashPosition Position()
    {
        // ReadPosition matches the delegate's shape directly, so no authorization step wraps it.
        return LedgerTransaction.Read(_database, ReadPosition);
    }

    /// <summary>
    /// Records a cash count: <paramref name="counted" /> is what was found in
    /// the drawer. The difference is recorded, never silently corrected; a
    /// difference cannot be an invoice.
    /// </summary>
    public CashCount Count(UserSession session, long counted, string? note)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.CountCash);
            (long savedId, CashCountEntry entry) = CountWork(connection, counted, note);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.CashCounted, savedId, entry.Difference, null), entry.CountedAtUtc);
            return savedId;
        });
        return FindCount(_database.Connection, id) ?? throw new InvalidOperationException(
            "The saved cash count could not be read back.");
    }

    /// <summary>Records a cash count without an attributed actor.</summary>
    internal CashCount Count(long counted, string? note)
    {
        long id = LedgerTransaction.Write(_database, connection =>
            CountWork(connection, counted, note).Id);
        return FindCount(_database.Connection, id) ?? throw new InvalidOperationException(
            "The saved cash count could not be read back.");
    }

    private (long Id, CashCountEntry Entry) CountWork(
        SqliteConnection connection, long counted, string? note)
    {
        // The position is computed inside the write transaction, so the expected amount and
        // watermark stored with the count match the rows present at that moment.
        CashPosition position = ReadPosition(connection);
        DateTimeOffset now = _database.Clock.GetUtcNow();
        // Cashbox.Count derives the expected amount, the difference and the watermark from the
        // position; this method only persists the result.
        CashCountEntry entry = Cashbox.Count(position, counted, note, now);
        long id = InsertCount(connection, entry);
        // A second insert stores the last payment id in cash_count_payments, keyed by the new
        // count id; both inserts share the transaction.
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText =
                "INSERT INTO cash_count_payments (count_id, last_payment_id) VALUES ($id, $last);";
            command.Parameters.Add("$id", SqliteType.Integer).Value = id;
            command.Parameters.Add("$last", SqliteType.Integer).Value = entry.Watermark.LastPaymentId;
            command.ExecuteNonQuery();
        }
        return (id, entry);
    }

    /// <summary>The latest cash count, or <see langword="null" />.</summary>
    public CashCount? LastCount(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);
        return LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewCashPosition);
            return ReadLastCount(connection);
        });
    }

    /// <summary>The latest cash count without an attributed actor.</summary>
    internal CashCount? LastCount()
    {
        // Reads on the shared connection directly, outside any LedgerTransaction.
        return ReadLastCount(_database.Connection);
    }

    // --- Reading -------------------------------------------------------------

    // Expected(last count, current high-water marks): the last movements after
    // it, and the sales, voids, expenses and owner payments since its
    // watermark, all within upTo.
    private static CashPosition ReadPosition(SqliteConnection connection)
    {
        CashCount? last = ReadLastCount(connection);
        // Without a prior count, the zero watermark makes every query start after id 0, so the
        // position covers the whole history.
        CashWatermark watermark = last?.Watermark ?? CashWatermark.Zero;
        // Capturing the current maxima first fixes the upper bound of every query, so rows
        // inserted later are neither counted now nor skipped by the next count's watermark.
        CashWatermark high = ReadWatermark(connection);
        List<SaleLedgerEntry> sales = [];
        // Sales and voids go into one list; the isVoid flag is what distinguishes them for
        // Cashbox.Position.
        ReadSales(connection, SelectInvoicesAfterSql, false,
            watermark.LastInvoiceId, high.LastInvoiceId, sales);
        // Voids are selected by void id, not invoice id, so a void after a count is included even
        // when its invoice came before that count.
        ReadSales(connection, SelectVoidsAfterSql, true,
            watermark.LastVoidId, high.LastVoidId, sales);
        List<Expense> expenses = [];
        using (SqliteCommand command = AfterCommand(connection, SelectExpensesAfterSql,
                   watermark.LastExpenseId, high.LastExpenseId))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                expenses.Add(ExpenseLedger.ReadExpenseRow(reader));
            }
        }
        List<CashMovement> movements = [];
        using (SqliteCommand command = AfterCommand(connection, SelectMovementsAfterSql,
                   watermark.LastMovementId, high.LastMovementId))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                movements.Add(ReadMovementRow(reader));
            }
        }
        // Customer payments use the same exclusive-after, inclusive-upTo window, read through
        // CustomerBook.
        IReadOnlyList<CustomerPayment> payments = CustomerBook.ReadPaymentsAfter(
            connection, watermark.LastPaymentId, high.LastPaymentId);
        // Cashbox.Position rejects inconsistent inputs with ArgumentException; stored rows
        // produced them, so it is reported as damaged data.
        try
        {
            return Cashbox.Position(last, high, sales, expenses, movements, payments);
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
    }

    private static CashCount? ReadLastCount(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectLastCountSql;
        using SqliteDataReader reader = command.ExecuteReader();
        // A table with no counts yields null, which ReadPosition turns into the zero watermark.
        return reader.Read() ? ReadCountRow(reader) : null;
    }

    private static CashCount? FindCount(SqliteConnection connection, long countId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectCountByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = countId;
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadCountRow(reader) : null;
    }

    internal static CashCount ReadCountRow(SqliteDataReader reader)
    {
        try
        {
            // Only the three count queries here supply an eleventh column; a reader with ten or
            // fewer columns gets 0 for the last payment id.
            CashWatermark watermark = new(
                reader.GetInt64(5),
                reader.GetInt64(6),
                reader.GetInt64(7),
                reader.GetInt64(8),
                reader.FieldCount > 10 ? reader.GetInt64(10) : 0);
            // A NULL note is kept as null. Invalid values raise ArgumentException, including an
            // out-of-range timestamp from FromUnixTimeMilliseconds, and are mapped to
            // InvalidDataException below.
            return new CashCount(
                reader.GetInt64(0),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                watermark,
                reader.IsDBNull(9) ? null : reader.GetString(9));
        }
        catch (ArgumentException)
        {
            // ArgumentException and OverflowException from reading or constructing the count both
            // map to the same damaged-data error.
            throw Inconsistent();
        }
        catch (OverflowException)
        {
            throw Inconsistent();
        }
    }

    private static CashWatermark ReadWatermark(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectWatermarkSql;
        using SqliteDataReader reader = command.ExecuteReader();
        // The watermark query always returns one row, so a missing row can only come from a broken
        // database.
        if (!reader.Read())
        {
            throw Inconsistent();
        }
        try
        {
            return new CashWatermark(
                reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3),
                reader.GetInt64(4));
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
    }

    private static SqliteCommand AfterCommand(
        SqliteConnection connection, string sql, long after, long upTo)
    {
        // The command is returned undisposed; each caller owns it and disposes it in a using
        // statement.
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add("$after", SqliteType.Integer).Value = after;
        command.Parameters.Add("$upTo", SqliteType.Integer).Value = upTo;
        return command;
    }

    private static void ReadSales(
        SqliteConnection connection, string sql, bool isVoid, long after, long upTo,
        List<SaleLedgerEntry> into)
    {
        using SqliteCommand command = AfterCommand(connection, sql, after, upTo);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            into.Add(ReadSaleRow(reader, isVoid));
        }
    }

    private static long InsertCount(SqliteConnection connection, CashCountEntry entry)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = InsertCountSql;
        command.Parameters.Add("$countedAt", SqliteType.Integer).Value =
            entry.CountedAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$expected", SqliteType.Integer).Value = entry.Expected;
        command.Parameters.Add("$counted", SqliteType.Integer).Value = entry.Counted;
        command.Parameters.Add("$difference", SqliteType.Integer).Value = entry.Difference;
        command.Parameters.Add("$lastInvoiceId", SqliteType.Integer).Value = entry.Watermark.LastInvoiceId;
        command.Parameters.Add("$lastVoidId", SqliteType.Integer).Value = entry.Watermark.LastVoidId;
        command.Parameters.Add("$lastExpenseId", SqliteType.Integer).Value = entry.Watermark.LastExpenseId;
        command.Parameters.Add("$lastMovementId", SqliteType.Integer).Value = entry.Watermark.LastMovementId;
        // A null note is written as SQL NULL; the cast to object lets the two operands of ?? share
        // a type.
        command.Parameters.Add("$note", SqliteType.Text).Value = (object?)entry.Note ?? DBNull.Value;
        // RETURNING id makes the scalar a non-null Int64, so the direct cast to long holds for a
        // successful insert.
        return (long)command.ExecuteScalar()!;
    }

    internal static SaleLedgerEntry ReadSaleRow(SqliteDataReader reader, bool isVoid)
    {
        try
        {
            // The caller's isVoid flag marks the row as a void. The method text goes through
            // PaymentMethods.Parse, whose ArgumentException for an unknown value becomes
            // InvalidDataException.
            return new SaleLedgerEntry(
                reader.GetInt64(0),
                isVoid,
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                reader.GetInt64(2),
                reader.GetInt64(3),
                reader.GetInt64(4),
                reader.GetInt64(5),
                reader.GetInt64(6),
                PaymentMethods.Parse(reader.GetString(7)));
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
        catch (OverflowException)
        {
            throw Inconsistent();
        }
    }

    private static long Insert(SqliteConnection connection, CashMovementEntry entry)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = InsertMovementSql;
        command.Parameters.Add("$createdAt", SqliteType.Integer).Value =
            entry.CreatedAtUtc.ToUnixTimeMilliseconds();
        // The kind is stored as its integer value; ReadMovementRow converts it back.
        command.Parameters.Add("$kind", SqliteType.Integer).Value = (long)entry.Kind;
        command.Parameters.Add("$amount", SqliteType.Integer).Value = entry.Amount;
        command.Parameters.Add("$note", SqliteType.Text).Value = (object?)entry.Note ?? DBNull.Value;
        // An entry that reverses nothing stores NULL, which is also what makes the self-join leave
        // the other movement's reversed-by id empty.
        command.Parameters.Add("$reversesId", SqliteType.Integer).Value =
            entry.ReversesId.HasValue ? entry.ReversesId.Value : DBNull.Value;
        return (long)command.ExecuteScalar()!;
    }

    internal static CashMovement ReadMovementRow(SqliteDataReader reader)
    {
        try
        {
            long kind = reader.GetInt64(2);
            // The stored integer must fit in int before the enum cast, so an oversized value
            // reports damaged data instead of being truncated.
            if (kind is < int.MinValue or > int.MaxValue)
            {
                throw Inconsistent();
            }
            long id = reader.GetInt64(0);
            DateTimeOffset createdAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1));
            // The cast accepts any in-range integer; whether the kind is meaningful is left to the
            // CashMovement constructor.
            CashMovementKind parsedKind = (CashMovementKind)kind;
            long amount = reader.GetInt64(3);
            string? note = reader.IsDBNull(4) ? null : reader.GetString(4);
            long? reversesId = reader.IsDBNull(5) ? null : reader.GetInt64(5);
            // The seventh column is the reversing movement's id from the self-join, or null when
            // the movement has not been reversed.
            long? reversedByMovementId = reader.IsDBNull(6) ? null : reader.GetInt64(6);
            return new CashMovement(id, createdAt, parsedKind, amount, note, reversesId,
                reversedByMovementId);
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
        catch (OverflowException)
        {
            throw Inconsistent();
        }
    }

    /// <summary>
    /// Returns rather than throws the exception, so each caller writes throw Inconsistent() and the
    /// compiler sees that the path ends.
    /// </summary>
    private static InvalidDataException Inconsistent()
    {
        return new InvalidDataException(InconsistentMessage);
    }
}
