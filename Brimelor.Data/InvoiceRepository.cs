/*
 * Loads one invoice, by internal id or by public number, from a single joined query and rebuilds
 * it as an Invoice. Both public lookups pass their SQL and key to Read. Read takes the header,
 * payment and void columns from the first row, then walks every row and collects lines through
 * ReadLine. It compares the totals the Invoice computes with the stored totals. Any mismatch, or
 * any argument or overflow error while rebuilding, is reported as InvalidDataException with one
 * shared message.
 */
using System.IO;
using System.Text;
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Reads invoices and their lines back from storage.
/// </summary>
public sealed class InvoiceRepository {
    /// <summary>
    /// Used for every InvalidDataException raised here, whichever check failed.
    /// </summary>
    private const string InconsistentMessage = "A stored invoice is not consistent; the database may be damaged.";

    /// <summary>
    /// Gives one row per invoice line, with the header, void and payment columns repeated on each
    /// row. Because of the LEFT JOIN, an invoice without lines still gives one row, with NULL line
    /// columns. A missing payment row reads as method 'cash'.
    /// </summary>
    private const string SelectById =
        "SELECT i.id, i.number, i.created_at_utc_ms,\n" +
        "       i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,\n" +
        "       v.voided_at_utc_ms,\n" +
        "       l.line_number, l.item_id, l.quantity, l.unit_price, l.amount, l.discount, l.cost, l.profit,\n" +
        "       COALESCE(p.method, 'cash'), p.transaction_number, p.transferred_amount, p.customer_id\n" +
        "FROM invoices AS i\n" +
        "LEFT JOIN invoice_payments AS p ON p.invoice_id = i.id\n" +
        "LEFT JOIN invoice_voids AS v ON v.invoice_id = i.id\n" +
        "LEFT JOIN invoice_lines AS l ON l.invoice_id = i.id\n" +
        "WHERE i.id = $key\n" +
        "ORDER BY l.line_number;";

    /// <summary>
    /// Same column list and joins as SelectById, differing only in the WHERE column, so both
    /// queries share the Col* ordinals below.
    /// </summary>
    private const string SelectByNumber =
        "SELECT i.id, i.number, i.created_at_utc_ms,\n" +
        "       i.subtotal, i.discount, i.total_amount, i.total_cost, i.total_profit,\n" +
        "       v.voided_at_utc_ms,\n" +
        "       l.line_number, l.item_id, l.quantity, l.unit_price, l.amount, l.discount, l.cost, l.profit,\n" +
        "       COALESCE(p.method, 'cash'), p.transaction_number, p.transferred_amount, p.customer_id\n" +
        "FROM invoices AS i\n" +
        "LEFT JOIN invoice_payments AS p ON p.invoice_id = i.id\n" +
        "LEFT JOIN invoice_voids AS v ON v.invoice_id = i.id\n" +
        "LEFT JOIN invoice_lines AS l ON l.invoice_id = i.id\n" +
        "WHERE i.number = $key\n" +
        "ORDER BY l.line_number;";

    /// <summary>
    /// Ordinals into the SELECT list of both queries; reordering columns there means updating
    /// these.
    /// </summary>
    private const int ColId = 0;
    private const int ColNumber = 1;
    private const int ColCreatedAt = 2;
    private const int ColSubtotal = 3;
    private const int ColDiscount = 4;
    private const int ColTotalAmount = 5;
    private const int ColTotalCost = 6;
    private const int ColTotalProfit = 7;
    private const int ColVoidedAt = 8;
    private const int ColLineNumber = 9;
    private const int ColItemId = 10;
    private const int ColQuantity = 11;
    private const int ColUnitPrice = 12;
    private const int ColAmount = 13;
    private const int ColLineDiscount = 14;
    private const int ColCost = 15;
    private const int ColProfit = 16;
    private const int ColPaymentMethod = 17;
    private const int ColTransactionNumber = 18;
    private const int ColTransferred = 19;
    private const int ColCustomerId = 20;

    private readonly BrimelorDatabase _database;

    internal InvoiceRepository(BrimelorDatabase database) {
        _database = database;
    }

    /// <summary>
    /// Finds the invoice with the given internal id.
    /// </summary>
    public Invoice? Find(long id) {
        return Read(SelectById, id);
    }

    /// <summary>
    /// Finds the invoice with the given public number.
    /// </summary>
    public Invoice? FindByNumber(long number) {
        return Read(SelectByNumber, number);
    }

    private Invoice? Read(string sql, long key) {
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = sql;
        // Both queries bind their key as $key, so one parameter serves either lookup.
        command.Parameters.Add("$key", SqliteType.Integer).Value = key;

        using SqliteDataReader reader = command.ExecuteReader();
        // No row means no invoice with that key.
        if (!reader.Read()) {
            return null;
        }

        // Header values are read from the first row before the loop, because the loop's
        // reader.Read() moves past it.
        long id = reader.GetInt64(ColId);
        long number = reader.GetInt64(ColNumber);
        long createdAt = reader.GetInt64(ColCreatedAt);
        string tendered = reader.GetString(ColPaymentMethod);
        string? reference = reader.IsDBNull(ColTransactionNumber) ? null : reader.GetString(ColTransactionNumber);
        long? transferred = reader.IsDBNull(ColTransferred) ? null : reader.GetInt64(ColTransferred);
        long? customerId = reader.IsDBNull(ColCustomerId) ? null : reader.GetInt64(ColCustomerId);
        // Held aside so the totals Invoice derives from its lines can be checked against what was
        // stored.
        var stored = new StoredTotals(
            reader.GetInt64(ColSubtotal),
            reader.GetInt64(ColDiscount),
            reader.GetInt64(ColTotalAmount),
            reader.GetInt64(ColTotalCost),
            reader.GetInt64(ColTotalProfit));
        long? voidedAt = reader.IsDBNull(ColVoidedAt) ? null : reader.GetInt64(ColVoidedAt);

        try {
            var lines = new List<InvoiceLine>();
            // A do-while lets the first row, already read, contribute its line too. A NULL
            // line_number comes from an invoice with no lines and is skipped, leaving an empty
            // list.
            do {
                if (!reader.IsDBNull(ColLineNumber)) {
                    lines.Add(ReadLine(reader));
                }
            } while (reader.Read());

            var invoice = new Invoice(
                id,
                number,
                DateTimeOffset.FromUnixTimeMilliseconds(createdAt),
                lines,
                voidedAt is { } moment ? DateTimeOffset.FromUnixTimeMilliseconds(moment) : null,
                PaymentMethods.Parse(tendered),
                reference is null ? null : new BankTransfer(reference, transferred),
                customerId);
            // Example: if the lines give a subtotal of 1500 but 1400 is stored, the invoice is
            // rejected rather than returned with either figure.
            if (invoice.Subtotal != stored.Subtotal
                || invoice.Discount != stored.Discount
                || invoice.TotalAmount != stored.TotalAmount
                || invoice.TotalCost != stored.TotalCost
                || invoice.TotalProfit != stored.TotalProfit)
            {
                throw Inconsistent();
            }

            return invoice;
        } catch (ArgumentException) {
            throw Inconsistent();
        } catch (OverflowException) {
            throw Inconsistent();
        }
    }

    /// <summary>
    /// Builds one line from the current row, then requires the Amount and Profit that InvoiceLine
    /// works out to equal the stored amount and profit columns.
    /// </summary>
    private static InvoiceLine ReadLine(SqliteDataReader reader) {
        // A stored line number that does not fit an int is rejected.
        long number = reader.GetInt64(ColLineNumber);
        if (number > int.MaxValue) {
            throw Inconsistent();
        }

        var line = new InvoiceLine(
            (int)number,
            reader.GetInt64(ColItemId),
            reader.GetInt64(ColQuantity),
            reader.GetInt64(ColUnitPrice),
            reader.GetInt64(ColLineDiscount),
            reader.GetInt64(ColCost));
        if (line.Amount != reader.GetInt64(ColAmount) || line.Profit != reader.GetInt64(ColProfit)) {
            throw Inconsistent();
        }

        return line;
    }

    private static InvalidDataException Inconsistent() {
        return new InvalidDataException(InconsistentMessage);
    }

    /// <summary>
    /// Totals as read from the invoices row, kept only for the comparison in Read.
    /// </summary>
    private readonly record struct StoredTotals(
        long Subtotal,
        long Discount,
        long TotalAmount,
        long TotalCost,
        long TotalProfit);
}
