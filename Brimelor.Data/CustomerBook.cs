/*
 * Keeps the customer directory and each customer's credit ledger in SQLite tables reached through
 * a shared BrimelorDatabase. The write methods check the session is open, then do their work
 * inside LedgerTransaction.Write, where the permission check and validation run before the insert
 * or update. Stored rows are read back on the shared connection once the write call returns. A
 * credit balance is never stored. It is rebuilt on each request from credit-paid invoices, their
 * voids and recorded payments, and CustomerCredit.Balance combines them.
 */
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>The persisted customer directory and its payment ledger (PRD #36, issues #38 and #39).</summary>
public sealed class CustomerBook
{
    /// <summary>Cap on how many customers one search returns, so a screenful of names stays small.</summary>
    public const int MaxSearchResults = 20;

    // Customers are remembered for every sale and never removed.
    private const string InsertSql = """
        INSERT INTO customers (name, phone, is_wholesale, created_at_utc_ms)
        VALUES ($name, $phone, 0, $createdAt) RETURNING id;
        """;
    /// <summary>
    /// ReadRow reads these by position (0 to 4), so this order must stay in step with it.
    /// </summary>
    private const string SelectColumns = "id, name, phone, is_wholesale, created_at_utc_ms";
    /// <summary>
    /// EXISTS yields 0 or 1, which Add compares with 1L after casting the scalar to long.
    /// </summary>
    private const string NameUsedSql = "SELECT EXISTS (SELECT 1 FROM customers WHERE name = $name);";
    private const string SetWholesaleSql = "UPDATE customers SET is_wholesale = $value WHERE id = $id;";

    // Credit in the customer's name: a credit-method payment triggers credit (PRD #36).
    private const string CreditInvoicesSql = """
        SELECT i.id, i.created_at_utc_ms, i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,
               p.method
        FROM invoices AS i JOIN invoice_payments AS p ON p.invoice_id = i.id
        WHERE p.customer_id = $id AND p.method = 'credit' ORDER BY i.id;
        """;
    /// <summary>
    /// Voids reach the customer through the voided invoice's payment rows. The column order mirrors
    /// CreditInvoicesSql so CashLedger.ReadSaleRow can read both.
    /// </summary>
    private const string CreditVoidsSql = """
        SELECT v.id, v.voided_at_utc_ms, v.subtotal, v.discount, v.total_amount, v.total_cost, v.total_profit,
               p.method
        FROM invoice_voids AS v JOIN invoice_payments AS p ON p.invoice_id = v.invoice_id
        WHERE p.customer_id = $id AND p.method = 'credit' ORDER BY v.id;
        """;

    /// <summary>
    /// ReadPaymentRow reads these by position: 4 is the method, 5 the transaction number, 6 the
    /// transferred amount and 7 the note.
    /// </summary>
    private const string PaymentColumns =
        "id, customer_id, created_at_utc_ms, amount, method, transaction_number, transferred_amount, note";
    private const string InsertPaymentSql = """
        INSERT INTO customer_payments
            (customer_id, created_at_utc_ms, amount, method, transaction_number, transferred_amount, note)
        VALUES ($customerId, $at, $amount, $method, $transactionNumber, $transferred, $note) RETURNING id;
        """;
    private readonly BrimelorDatabase _database;

    internal CustomerBook(BrimelorDatabase database) => _database = database;

    /// <summary>Stores a new customer; names are unique.</summary>
    public Customer Add(UserSession session, CustomerRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        // The session is checked before the write starts; the permission check runs inside it, on
        // the transaction's connection.
        UserDirectory.RequireOpenSession(_database, session);

        var id = LedgerTransaction.Write(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.Sell);
            using (var nameCheck = connection.CreateCommand())
            {
                nameCheck.CommandText = NameUsedSql; // exact, case-sensitive
                nameCheck.Parameters.Add("$name", SqliteType.Text).Value = request.Name;
                // Any value other than 1 lets the insert proceed.
                if ((long)nameCheck.ExecuteScalar()! == 1L)
                {
                    throw new InvalidOperationException("A customer with this name already exists.");
                }
            }

            using var command = connection.CreateCommand();
            command.CommandText = InsertSql;
            command.Parameters.Add("$name", SqliteType.Text).Value = request.Name;
            // A null phone is stored as NULL, which ReadRow turns back into null.
            command.Parameters.Add("$phone", SqliteType.Text).Value = (object?)request.Phone ?? DBNull.Value;
            command.Parameters.Add("$createdAt", SqliteType.Integer).Value =
                _database.Clock.GetUtcNow().ToUnixTimeMilliseconds();
            return (long)command.ExecuteScalar()!;
        });
        // The read-back uses the shared connection after the write call has returned, so it
        // returns the stored row, creation time included.
        return Find(id) ?? throw new InvalidOperationException("The saved customer could not be read back.");
    }

    /// <summary>Sets or clears a customer's wholesale flag by hand (PRD #36).</summary>
    public void SetWholesaleApproved(UserSession session, long customerId, bool approved)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        LedgerTransaction.Write(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ManageCustomers);
            using var command = connection.CreateCommand();
            command.CommandText = SetWholesaleSql;
            command.Parameters.Add("$value", SqliteType.Integer).Value = approved ? 1L : 0L;
            command.Parameters.Add("$id", SqliteType.Integer).Value = customerId;
            // The update reports how many rows matched. Zero means no customer has this id, and
            // then the flag is left unchanged.
            if (command.ExecuteNonQuery() != 1)
            {
                throw new KeyNotFoundException("No customer has this id.");
            }

            // LedgerTransaction.Write needs a result; this value is not used.
            return true;
        });
    }

    /// <summary>Looks one customer up by id; null when absent.</summary>
    public Customer? Find(long customerId)
    {
        using var command = _database.Connection.CreateCommand();
        // Only the constant column list is spliced in; the id is bound.
        command.CommandText = $"SELECT {SelectColumns} FROM customers WHERE id = $id;";
        command.Parameters.Add("$id", SqliteType.Integer).Value = customerId;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>Up to <see cref="MaxSearchResults"/> customers whose name or phone contains the text (issue #38).</summary>
    public IReadOnlyList<Customer> Search(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var term = text.Trim();
        using var command = _database.Connection.CreateCommand();
        // Whitespace-only text trims to empty and lists the first 20 customers by name. Otherwise
        // name matching ignores case through lower(), while phone matching is an exact substring:
        // "055" finds the phone "0551234". A NULL phone makes instr NULL, so only the name can
        // match that row.
        command.CommandText = term.Length == 0
            ? $"SELECT {SelectColumns} FROM customers ORDER BY name LIMIT {MaxSearchResults};"
            : $"SELECT {SelectColumns} FROM customers WHERE instr(lower(name), lower($t)) > 0 OR instr(phone, $t) > 0 " +
              $"ORDER BY name LIMIT {MaxSearchResults};"; // $t is bound text, not spliced text
        command.Parameters.Add("$t", SqliteType.Text).Value = term;
        using var reader = command.ExecuteReader();
        var result = new List<Customer>();
        while (reader.Read())
        {
            result.Add(ReadRow(reader));
        }

        return result;
    }

    /// <summary>The customer's current credit (>= 0): credit sales minus credit payments.</summary>
    public long CreditBalance(long customerId)
    {
        // This is the same ReadBalance that RecordPayment runs inside its write, so both see one
        // calculation.
        return LedgerTransaction.Read(_database, connection => ReadBalance(connection, customerId));
    }

    /// <summary>Records a payment against a customer's credit (PRD #36); overpayment is refused.</summary>
    public CustomerPayment RecordPayment(UserSession session, CustomerPaymentRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        UserDirectory.RequireOpenSession(_database, session);

        var id = LedgerTransaction.Write(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.Sell);
            using (var exists = connection.CreateCommand())
            {
                // The customer is checked first, so an unknown id gives KeyNotFoundException
                // rather than a zero balance and an overpayment error.
                exists.CommandText = "SELECT EXISTS (SELECT 1 FROM customers WHERE id = $id);";
                exists.Parameters.Add("$id", SqliteType.Integer).Value = request.CustomerId;
                if ((long)exists.ExecuteScalar()! != 1L)
                {
                    throw new KeyNotFoundException("No customer has this id.");
                }
            }

            // The balance is computed on the transaction's connection, inside the same write as
            // the insert below.
            var balance = ReadBalance(connection, request.CustomerId);
            // Paying exactly the balance is allowed. With a balance of 500, a payment of 500
            // leaves 0, while 600 throws with 500 and 600.
            if (request.Amount > balance)
            {
                throw new PaymentExceedsBalanceException(balance, request.Amount);
            }

            var transfer = request.Transfer;
            // Only payments carrying a transfer are checked. The number is tested through
            // SalesLedger.TransactionNumberUsed, so a bank transaction number already recorded
            // there is refused.
            if (transfer is not null && SalesLedger.TransactionNumberUsed(connection, transfer.TransactionNumber))
            {
                throw new DuplicateBankTransferException(transfer.TransactionNumber);
            }

            using var command = connection.CreateCommand();
            command.CommandText = InsertPaymentSql;
            command.Parameters.Add("$customerId", SqliteType.Integer).Value = request.CustomerId;
            command.Parameters.Add("$at", SqliteType.Integer).Value = _database.Clock.GetUtcNow().ToUnixTimeMilliseconds();
            command.Parameters.Add("$amount", SqliteType.Integer).Value = request.Amount;
            // The method is stored as its text code, which ReadPaymentRow parses back with
            // PaymentMethods.Parse.
            command.Parameters.Add("$method", SqliteType.Text).Value = PaymentMethods.Code(request.Method);
            // Without a transfer, both transfer columns are NULL, and ReadPaymentRow then returns
            // no BankTransfer.
            command.Parameters.Add("$transactionNumber", SqliteType.Text).Value =
                (object?)request.Transfer?.TransactionNumber ?? DBNull.Value;
            command.Parameters.Add("$transferred", SqliteType.Integer).Value =
                (object?)request.Transfer?.TransferredAmount ?? DBNull.Value;
            command.Parameters.Add("$note", SqliteType.Text).Value = (object?)request.Note ?? DBNull.Value;
            return (long)command.ExecuteScalar()!;
        });

        // This read runs after the write call has returned, on the shared connection, like Find
        // does for Add.
        using var readBack = _database.Connection.CreateCommand();
        readBack.CommandText = $"SELECT {PaymentColumns} FROM customer_payments WHERE id = $id;";
        readBack.Parameters.Add("$id", SqliteType.Integer).Value = id;
        using var reader = readBack.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("The saved payment could not be read back.");
        }

        return ReadPaymentRow(reader);
    }

    /// <summary>All of a customer's credit payments in recording order (PRD #36, issue #39).</summary>
    public IReadOnlyList<CustomerPayment> Payments(long customerId)
    {
        // ReadPayments always binds $b; this query uses only $a, so the 0 is ignored.
        return ReadPayments(_database.Connection,
            $"SELECT {PaymentColumns} FROM customer_payments WHERE customer_id = $a ORDER BY id;",
            customerId, 0);
    }

    /// <summary>
    /// The id range is half-open (after, upTo]: after 10 and upTo 15 yields ids 11 to 15 in id
    /// order.
    /// </summary>
    internal static IReadOnlyList<CustomerPayment> ReadPaymentsAfter(SqliteConnection connection, long after, long upTo)
        => ReadPayments(connection,
            $"SELECT {PaymentColumns} FROM customer_payments WHERE id > $a AND id <= $b ORDER BY id;", after, upTo);

    /// <summary>
    /// The time range is half-open in Unix milliseconds. A payment stamped exactly at end belongs
    /// to the next period.
    /// </summary>
    internal static IReadOnlyList<CustomerPayment> ReadPaymentsInPeriod(SqliteConnection connection, long start, long end)
        => ReadPayments(connection,
            $"SELECT {PaymentColumns} FROM customer_payments WHERE created_at_utc_ms >= $a AND created_at_utc_ms < $b ORDER BY id;",
            start, end);

    /// <summary>
    /// Both parameters are bound for every query, whether the SQL uses one or two.
    /// </summary>
    private static IReadOnlyList<CustomerPayment> ReadPayments(SqliteConnection connection, string sql, long a, long b)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add("$a", SqliteType.Integer).Value = a;
        command.Parameters.Add("$b", SqliteType.Integer).Value = b;
        using var reader = command.ExecuteReader();
        var result = new List<CustomerPayment>();
        while (reader.Read())
        {
            result.Add(ReadPaymentRow(reader));
        }

        return result;
    }

    private static CustomerPayment ReadPaymentRow(SqliteDataReader reader)
    {
        try
        {
            // An ArgumentException from parsing the method or from building the transfer or
            // payment becomes InvalidDataException, marking the stored row as bad.
            var method = PaymentMethods.Parse(reader.GetString(4));
            // A transfer exists only when the transaction number column is set. Its transferred
            // amount may still be NULL, giving a null amount.
            var transfer = reader.IsDBNull(5)
                ? null
                : new BankTransfer(reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetInt64(6));
            return new CustomerPayment(reader.GetInt64(0), reader.GetInt64(1),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)),
                reader.GetInt64(3), method, transfer,
                reader.IsDBNull(7) ? null : reader.GetString(7));
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException("A stored customer payment row is not valid.");
        }
    }

    // One connection's balance: credit sales, their voids and the payments made.
    private static long ReadBalance(SqliteConnection connection, long customerId)
    {
        var entries = new List<SaleLedgerEntry>();
        // The flag marks rows from the voids query, so ReadSaleRow builds them as void entries.
        foreach (var (sql, invalidated) in new[] { (CreditInvoicesSql, false), (CreditVoidsSql, true) })
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.Add("$id", SqliteType.Integer).Value = customerId;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entries.Add(CashLedger.ReadSaleRow(reader, isVoid: invalidated));
            }
        }

        var payments = ReadPayments(connection,
            $"SELECT {PaymentColumns} FROM customer_payments WHERE customer_id = $a ORDER BY id;", customerId, 0);
        // CustomerCredit.Balance combines the sale and void entries with the payments.
        return CustomerCredit.Balance(entries, payments);
    }

    private static Customer ReadRow(SqliteDataReader reader)
    {
        try
        {
            return new Customer(reader.GetInt64(0), reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2), reader.GetInt64(3) == 1,
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)));
        }
        catch (ArgumentException)
        {
            // As with payments, a row that fails construction with an ArgumentException is
            // reported as invalid stored data.
            throw new InvalidDataException("A stored customer row is not valid.");
        }
    }
}
