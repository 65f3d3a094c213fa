using System.Globalization;
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Posting and voiding sales: the invoice, its lines and settled payment, the stock movements, and the audit trail.
/// </summary>
/// <remarks>
/// Every public operation runs inside <see cref="LedgerTransaction.Write{T}"/> on the database's single connection.
/// That wrapper owns the transaction: it commits on success and rolls back on any exception. Nothing in this type
/// calls <c>BEGIN</c> itself and nothing opens a transaction of its own.
///
/// The invariant the whole class exists to keep: no error anywhere inside a post or void may leave an invoice without
/// its lines, its payment, and its stock movements, nor stock moved without the invoice that did it.
/// </remarks>
public sealed class SalesLedger
{
    /// <summary>
    /// An empty table yields 1; otherwise one past the highest number, so a highest number of 41
    /// gives 42. A refused post rolls its invoice row back, so the maximum is unchanged and the
    /// next post takes the same number.
    /// </summary>
    private const string NextNumberSql =
        "SELECT COALESCE(MAX(number), 0) + 1 FROM invoices;";

    /// <summary>
    /// RETURNING id lets ExecuteScalar hand back the new row's id without a second query.
    /// </summary>
    private const string InsertInvoiceSql = """
                                            INSERT INTO invoices (number, created_at_utc_ms, subtotal, discount, total_amount, total_cost, total_profit)
                                            VALUES ($number, $createdAt, $subtotal, $discount, $totalAmount, $totalCost, $totalProfit)
                                            RETURNING id;
                                            """;

    /// <summary>
    /// The two EXISTS results are joined by OR, so the scalar is 1 when the number appears in
    /// either payment table and 0 otherwise.
    /// </summary>
    internal const string TransactionNumberUsedSql =
        """
        SELECT EXISTS (SELECT 1 FROM invoice_payments WHERE transaction_number = $transactionNumber)
            OR EXISTS (SELECT 1 FROM customer_payments WHERE transaction_number = $transactionNumber);
        """;

    private const string InsertPaymentSql =
        """
        INSERT INTO invoice_payments (invoice_id, method, transaction_number, transferred_amount, customer_id)
        VALUES ($invoiceId, $method, $transactionNumber, $transferred, $customerId);
        """;

    private const string InsertLineSql = """
                                         INSERT INTO invoice_lines
                                             (invoice_id, line_number, item_id, quantity, unit_price, amount, discount, cost, profit)
                                         VALUES ($invoiceId, $lineNumber, $itemId, $quantity, $unitPrice, $amount, $discount, $cost, $profit);
                                         """;

    private const string InsertVoidSql = """
                                         INSERT INTO invoice_voids
                                             (invoice_id, voided_at_utc_ms, subtotal, discount, total_amount, total_cost, total_profit)
                                         VALUES ($invoiceId, $voidedAt, $subtotal, $discount, $totalAmount, $totalCost, $totalProfit);
                                         """;

    private readonly BrimelorDatabase _database;

    internal SalesLedger(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Makes one step of a post or void fail on demand, so the test suite can watch the ledger survive the failure.
    /// </summary>
    /// <remarks>
    /// A post calls the hook with <c>"after-invoice"</c> once the invoice and its payment have been written,
    /// <c>"after-lines"</c> once its lines have been written and <c>"after-stock"</c> once stock has moved; a void
    /// calls it with <c>"after-void"</c> and <c>"after-stock"</c>. A hook that throws makes the operation's
    /// <see cref="LedgerTransaction"/> roll back the whole unit; a missing hook says that nothing is being watched.
    /// Test use only.
    /// </remarks>
    internal Action<string>? FaultHook { get; set; }

    /// <summary>
    /// Posts a sale against stock: the next number is taken, each line is checked against the item's stock, and the
    /// invoice, its lines, its payment, the stock reductions, and the sale audit entries are written together.
    /// </summary>
    /// <remarks>
    /// The discount defaults to <c>0</c>. An invalid discount is refused as a whole: nothing is recorded and no
    /// number is consumed.
    ///
    /// A sale without discount needs <see cref="Permission.Sell"/>, one with a discount
    /// <see cref="Permission.SellWithDiscount"/>; when a catalog-linked line's unit price differs from its catalog
    /// default, <see cref="Permission.OverridePrice"/> is checked next and the change is audited with the sale.
    /// A custom line never consults the item's default.
    /// </remarks>
    /// <exception cref="KeyNotFoundException">A line names an item that does not exist.</exception>
    /// <exception cref="ArgumentException">A line has a non-positive quantity or a negative price.</exception>
    /// <exception cref="InsufficientStockException">A line asks for more units than are held; nothing is changed.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The discount is negative.</exception>
    /// <exception cref="InvalidOperationException">The discount makes the total negative, or a catalog-linked line
    /// names an archived catalog item.</exception>
    /// <exception cref="PermissionDeniedException">The session's role lacks the permission the sale needs, or a
    /// catalog-linked line's unit price differs from the catalog and the role lacks
    /// <see cref="Permission.OverridePrice"/>; the order is the sale's permission first, then item.</exception>
    /// <exception cref="SessionNotValidException">The session is not active.</exception>
    public Invoice Post(
        UserSession session,
        IReadOnlyList<SaleLineRequest> lines)
    {
        // A discount of 0 makes the sale need only PostSales.
        return Post(session, lines, 0);
    }

    /// <summary>
    /// Posts a cash sale with a discount; a non-zero discount requires
    /// <see cref="Permission.SellWithDiscount"/>, and the missing-permission check runs before any line is touched.
    /// A catalog-linked line whose unit price differs from its catalog default also requires
    /// <see cref="Permission.OverridePrice"/>, and the discount permission is checked first.
    /// </summary>
    public Invoice Post(UserSession session, IReadOnlyList<SaleLineRequest> lines, long discount)
    {
        // With no payment given, the sale is recorded as cash, with no transfer and no customer.
        return Post(session, lines, discount, PaymentMethod.Cash);
    }

    /// <summary>
    /// Posts a sale with a discount and its payment, written in the same unit as the invoice. The permission is
    /// checked first, so a missing one posts nothing. A per-item price change additionally requires
    /// <see cref="Permission.OverridePrice"/>, checked after the sale's permission and before the stock check.
    /// </summary>
    /// <exception cref="DuplicateBankTransferException">The transaction number was already used; nothing is recorded
    /// and no number is consumed.</exception>
    /// <exception cref="KeyNotFoundException">A debt sale names a customer id that does not exist.</exception>
    public Invoice Post(UserSession session, IReadOnlyList<SaleLineRequest> lines, long discount, PaymentMethod paymentMethod)
    {
        return Post(session, lines, discount, new SalePayment(paymentMethod));
    }

    /// <summary>
    /// Posts a sale with a discount and its payment. A financial sale names its bank transfer; a debt sale names
    /// the customer who owes and changes nothing in that customer's balance or position.
    /// </summary>
    public Invoice Post(UserSession session, IReadOnlyList<SaleLineRequest> lines, long discount, SalePayment payment)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(payment);

        var methodCode = PaymentMethods.Code(payment.Method);
        var bankTransfer = payment.Transfer;
        var customerId = payment.CustomerId;

        // The session is checked before any transaction is opened, so an inactive session opens no
        // unit and writes nothing.
        UserDirectory.RequireOpenSession(_database, session);
        var invoiceId = LedgerTransaction.Write(_database, connection =>
        {
            // Any non-zero discount, including a negative one, asks for GiveDiscounts. A role
            // without it is refused with PermissionDeniedException before the discount value
            // itself is judged.
            UserAccount user = UserDirectory.Authorize(
                connection,
                session,
                discount == 0 ? Permission.Sell : Permission.SellWithDiscount);
            // Price permissions are checked after the sale's permission and before any stock is
            // read or row written, which gives the documented order. An archived catalog item is
            // also refused here.
            var prices = AuthorizeCatalogPrices(connection, session, lines);
            var (postedId, sale) = PostWork(connection, lines, discount, methodCode, bankTransfer, customerId);

            // Every audit entry uses the sale's own timestamp, so the invoice and its entries
            // share the one instant read from the clock.
            AuditLog.Append(
                connection,
                new AuditRequest(user.Id, AuditAction.Sale, postedId, sale.TotalAmount, null),
                sale.CreatedAtUtc);
            // A zero discount writes no discount entry.
            if (sale.Discount > 0)
            {
                AuditLog.Append(
                    connection,
                    new AuditRequest(user.Id, AuditAction.SaleDiscount, postedId, sale.Discount, null),
                    sale.CreatedAtUtc);
            }

            // One entry is written per line whose price differs, so two such lines for the same
            // item give two entries. The amount is the sold price and the note carries the catalog
            // price, formatted with the invariant culture so it does not vary with the machine's
            // locale.
            foreach (var (itemId, listPrice, soldPrice) in prices)
            {
                AuditLog.Append(
                    connection,
                    new AuditRequest(
                        user.Id,
                        AuditAction.SalePriceOverridden,
                        postedId,
                        soldPrice,
                        string.Create(CultureInfo.InvariantCulture, $"item {itemId} list {listPrice}")),
                    sale.CreatedAtUtc);
            }

            return postedId;
        });
        // The unit has already committed here, so a failed read-back throws but does not undo the
        // sale.
        return _database.Invoices.Find(invoiceId)
               ?? throw new InvalidOperationException("The saved invoice could not be read back.");
    }

    /// <summary>
    /// Returns one (item, catalog price, sold price) entry per catalog-linked line whose price
    /// differs. The first refusal throws and rolls back the whole unit.
    /// </summary>
    private static IReadOnlyList<(long ItemId, long From, long To)> AuthorizeCatalogPrices(
        SqliteConnection connection,
        UserSession session,
        IReadOnlyList<SaleLineRequest> lines)
    {
        var prices = new List<(long ItemId, long From, long To)>();
        foreach (var line in lines)
        {
            // Null lines are skipped here; this method neither accepts nor rejects them.
            if (line is null)
            {
                continue;
            }

            var catalogDefault = CatalogBook.ReadGate(connection, line.ItemId);
            // No catalog entry means a custom line, which is never compared with a default price.
            if (catalogDefault is null)
            {
                continue;
            }

            if (catalogDefault.Value.IsArchived)
            {
                throw new InvalidOperationException("An archived catalog item cannot be sold.");
            }

            // The comparison is exact: a catalog price of 500 sold at 450 (or at 550) needs
            // ChangeItemPrice and yields (item, 500, 450).
            if (line.UnitPrice != catalogDefault.Value.SalePrice)
            {
                // Authorize is called again for each differing line.
                UserDirectory.Authorize(connection, session, Permission.OverridePrice);
                prices.Add((line.ItemId, catalogDefault.Value.SalePrice, line.UnitPrice));
            }
        }

        return prices;
    }

    /// <summary>
    /// These two overloads have no session, permission, catalog or audit step. They run the bare
    /// post as cash, with no transfer or customer.
    /// </summary>
    internal Invoice Post(IReadOnlyList<SaleLineRequest> lines)
    {
        return Post(lines, 0);
    }

    internal Invoice Post(IReadOnlyList<SaleLineRequest> lines, long discount)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var invoiceId = LedgerTransaction.Write(_database, connection => PostWork(connection, lines, discount).invoiceId);
        return _database.Invoices.Find(invoiceId)
               ?? throw new InvalidOperationException("The saved invoice could not be read back.");
    }

    /// <remarks>
    /// This is the whole of the documented post path: the sale is computed, every table's write is performed for
    /// the one computed sale, and the fault hook is consulted between those writes, still in the same unit.
    /// </remarks>
    private (long invoiceId, SaleComputation sale) PostWork(
        SqliteConnection connection,
        IReadOnlyList<SaleLineRequest> lines,
        long discount,
        string methodCode = "cash",
        BankTransfer? bankTransfer = null,
        long? customerId = null)
    {
        // A debt sale only needs the customer row to exist; nothing about the customer is written.
        if (customerId is { } debtorId && !CustomerExists(connection, debtorId))
        {
            throw new KeyNotFoundException("No customer has this id.");
        }

        // Both refusals come before the number is taken or any row is written, inside the same
        // unit as the insert they guard.
        if (bankTransfer is not null && TransactionNumberUsed(connection, bankTransfer.TransactionNumber))
        {
            throw new DuplicateBankTransferException(bankTransfer.TransactionNumber);
        }

        // Null lines are left out of the stock read, and ReadStock also drops repeated item ids.
        var itemIds = lines.Where(line => line is not null).Select(line => line.ItemId);
        var stockBefore = ReadStock(itemIds);
        // The clock is read once. This instant becomes the invoice's creation time and, through
        // the sale, every audit entry's time.
        DateTimeOffset now = _database.Clock.GetUtcNow();
        var sale = Sale.Compute(lines, stockBefore, discount, now);
        // The number is taken only after the computation succeeded, and inside the same unit as
        // the insert that uses it.
        var number = NextNumber(connection);

        var invoiceId = InsertInvoice(connection, number, sale);
        // The payment needs the new invoice id, so it follows the invoice insert. Both come before
        // the first hook, which therefore sees them together.
        InsertPayment(connection, invoiceId, methodCode, bankTransfer, customerId);
        FaultHook?.Invoke("after-invoice");

        foreach (InvoiceLine line in sale.Lines)
        {
            InsertLine(connection, invoiceId, line);
        }

        FaultHook?.Invoke("after-lines");
        // Stock is written through the database's item store rather than the connection passed in.
        // It joins the unit only because the database has a single connection.
        WriteStock(sale.Lines, sale.StockAfter);
        FaultHook?.Invoke("after-stock");
        return (invoiceId, sale);
    }

    /// <summary>
    /// Voids an invoice against its inventory, in the documented order: the invoice is found, the reversal is
    /// computed, the void row is written, and only then is stock restored.
    /// </summary>
    /// <exception cref="KeyNotFoundException">The invoice does not exist.</exception>
    /// <exception cref="InvoiceAlreadyVoidedException">The invoice was already voided; nothing is restored twice.</exception>
    /// <exception cref="KeyNotFoundException">A line's item is missing; nothing is changed.</exception>
    /// <exception cref="PermissionDeniedException">The session's role lacks <see cref="Permission.VoidInvoice"/>; no invoice is found.</exception>
    /// <exception cref="SessionNotValidException">The session is not active.</exception>
    public void Void(UserSession session, long invoiceId)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);
        LedgerTransaction.Write(_database, connection =>
        {
            UserAccount user = UserDirectory.Authorize(connection, session, Permission.VoidInvoice);
            var reversal = VoidWork(connection, invoiceId);
            AuditLog.Append(
                connection,
                new AuditRequest(user.Id, AuditAction.InvoiceVoided, reversal.InvoiceId, reversal.TotalAmount, null),
                reversal.VoidedAtUtc);
            return true;
        });
    }

    internal void Void(long invoiceId)
    {
        LedgerTransaction.Write(_database, connection =>
        {
            VoidWork(connection, invoiceId);
            return true;
        });
    }

    /// <remarks>
    /// The reversal is computed first and every table's write is performed for that one computed reversal, the
    /// fault hook is consulted between the writes, and a throw anywhere inside rolls the whole unit back. The void
    /// row is written before any stock is restored.
    /// </remarks>
    private VoidComputation VoidWork(SqliteConnection connection, long invoiceId)
    {
        // A missing invoice throws before anything is read or written.
        Invoice invoice = _database.Invoices.Find(invoiceId)
                          ?? throw new KeyNotFoundException($"Invoice {invoiceId} does not exist.");
        var stockBefore = ReadStock(invoice.Lines.Select(line => line.ItemId));
        DateTimeOffset now = _database.Clock.GetUtcNow();
        // The reversal is computed before any write, so a refusal from the computation leaves
        // every table as it was.
        var reversal = Sale.ComputeVoid(invoice, stockBefore, now);

        // The void row is written before stock is restored, so the after-void hook fires with
        // stock still untouched.
        InsertVoid(connection, reversal);
        FaultHook?.Invoke("after-void");

        // Item ids come from the invoice's lines, and their new values come from the reversal.
        WriteStock(invoice.Lines, reversal.StockAfter);
        FaultHook?.Invoke("after-stock");
        return reversal;
    }

    /// <summary>
    /// Reads the current stock of each distinct item. A missing item is simply absent,
    /// which is how the computation learns that it does not exist.
    /// </summary>
    private Dictionary<long, InventoryItem> ReadStock(IEnumerable<long> itemIds)
    {
        var stock = new Dictionary<long, InventoryItem>();
        foreach (var itemId in itemIds)
        {
            if (stock.ContainsKey(itemId))
            {
                continue;
            }

            InventoryItem? current = _database.InventoryItems.Find(itemId);
            // A missing item is left out instead of throwing; the computation decides what that
            // means.
            if (current is not null)
            {
                stock.Add(itemId, current);
            }
        }

        return stock;
    }

    private void WriteStock(
        IReadOnlyList<InvoiceLine> lines,
        IReadOnlyDictionary<long, InventoryItem> stockAfter)
    {
        // Each line's item receives its computed stock; the computation already proved every item exists.
        foreach (InvoiceLine line in lines)
        {
            // The indexer throws KeyNotFoundException for an item missing from the result. An item
            // on several lines is written once per line with the same final value.
            _database.InventoryItems.Update(line.ItemId, stockAfter[line.ItemId]);
        }
    }

    /// <summary>
    /// The number the next posted invoice would receive.
    /// </summary>
    public long PeekNextNumber()
    {
        // This runs outside any transaction, so a post made after the peek and before the caller's
        // own post takes this number first.
        return NextNumber(_database.Connection);
    }

    private static long NextNumber(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = NextNumberSql;
        // SQLite returns integer scalars as Int64, which is why the cast is to long.
        return (long)command.ExecuteScalar()!;
    }

    private static void InsertPayment(
        SqliteConnection connection,
        long invoiceId,
        string methodCode,
        BankTransfer? bankTransfer,
        long? customerId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertPaymentSql;
        command.Parameters.Add("$invoiceId", SqliteType.Integer).Value = invoiceId;
        command.Parameters.Add("$method", SqliteType.Text).Value = methodCode;
        // Without a transfer, both transfer columns are stored as NULL, as for cash and debt
        // sales.
        command.Parameters.Add("$transactionNumber", SqliteType.Text).Value =
            (object?)bankTransfer?.TransactionNumber ?? DBNull.Value;
        command.Parameters.Add("$transferred", SqliteType.Integer).Value =
            (object?)bankTransfer?.TransferredAmount ?? DBNull.Value;
        command.Parameters.Add("$customerId", SqliteType.Integer).Value = (object?)customerId ?? DBNull.Value;
        command.ExecuteNonQuery();
    }

    private static bool CustomerExists(SqliteConnection connection, long customerId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS (SELECT 1 FROM customers WHERE id = $id);";
        command.Parameters.Add("$id", SqliteType.Integer).Value = customerId;
        // EXISTS yields 0 or 1.
        return (long)command.ExecuteScalar()! == 1;
    }

    internal static bool TransactionNumberUsed(SqliteConnection connection, string transactionNumber)
    {
        using var command = connection.CreateCommand();
        command.CommandText = TransactionNumberUsedSql;
        command.Parameters.Add("$transactionNumber", SqliteType.Text).Value = transactionNumber;
        return (long)command.ExecuteScalar()! == 1;
    }

    private static long InsertInvoice(SqliteConnection connection, long number, SaleComputation sale)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertInvoiceSql;
        command.Parameters.Add("$number", SqliteType.Integer).Value = number;
        // The time is stored as Unix milliseconds; for example, 1970-01-01T00:00:01Z becomes 1000.
        command.Parameters.Add("$createdAt", SqliteType.Integer).Value = sale.CreatedAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$subtotal", SqliteType.Integer).Value = sale.Subtotal;
        command.Parameters.Add("$discount", SqliteType.Integer).Value = sale.Discount;
        command.Parameters.Add("$totalAmount", SqliteType.Integer).Value = sale.TotalAmount;
        command.Parameters.Add("$totalCost", SqliteType.Integer).Value = sale.TotalCost;
        command.Parameters.Add("$totalProfit", SqliteType.Integer).Value = sale.TotalProfit;
        return (long)command.ExecuteScalar()!;
    }

    private static void InsertLine(SqliteConnection connection, long invoiceId, InvoiceLine line)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertLineSql;
        command.Parameters.Add("$invoiceId", SqliteType.Integer).Value = invoiceId;
        command.Parameters.Add("$lineNumber", SqliteType.Integer).Value = line.LineNumber;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = line.ItemId;
        command.Parameters.Add("$quantity", SqliteType.Integer).Value = line.Quantity;
        command.Parameters.Add("$unitPrice", SqliteType.Integer).Value = line.UnitPrice;
        command.Parameters.Add("$amount", SqliteType.Integer).Value = line.Amount;
        command.Parameters.Add("$discount", SqliteType.Integer).Value = line.Discount;
        command.Parameters.Add("$cost", SqliteType.Integer).Value = line.Cost;
        command.Parameters.Add("$profit", SqliteType.Integer).Value = line.Profit;
        command.ExecuteNonQuery();
    }

    private static void InsertVoid(SqliteConnection connection, VoidComputation reversal)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertVoidSql;
        command.Parameters.Add("$invoiceId", SqliteType.Integer).Value = reversal.InvoiceId;
        command.Parameters.Add("$voidedAt", SqliteType.Integer).Value = reversal.VoidedAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$subtotal", SqliteType.Integer).Value = reversal.Subtotal;
        command.Parameters.Add("$discount", SqliteType.Integer).Value = reversal.Discount;
        command.Parameters.Add("$totalAmount", SqliteType.Integer).Value = reversal.TotalAmount;
        command.Parameters.Add("$totalCost", SqliteType.Integer).Value = reversal.TotalCost;
        command.Parameters.Add("$totalProfit", SqliteType.Integer).Value = reversal.TotalProfit;
        command.ExecuteNonQuery();
    }
}
