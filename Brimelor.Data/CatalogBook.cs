using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>The catalog book: names, barcodes, prices and margins.</summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>
/// Archiving hides an item from the working lists but never deletes it. Reads take
/// the quantity from the item's inventory row.
/// </description></item>
/// <item><description>
/// Each catalog item is stored with one inventory row that holds its quantity and
/// the total cost of that stock.
/// </description></item>
/// </list>
/// </remarks>
public sealed class CatalogBook
{
    /// <summary>
    /// Thrown whenever a stored row breaks the rules a catalog item must keep, instead of handing
    /// back a partly valid item.
    /// </summary>
    private const string InconsistentMessage = "A stored catalog item is not consistent; the database may be damaged.";

    /// <summary>
    /// The inner join drops a catalog item that has no inventory row. ReadRow and Stock read
    /// columns by position, so this column order must stay as it is.
    /// </summary>
    private const string SelectByIdSql = """
        SELECT c.item_id, c.name, c.barcode, c.sale_price, c.margin_percent, c.is_archived, i.quantity, i.total_cost
        FROM catalog_items AS c
        JOIN inventory_items AS i ON i.id = c.item_id
        WHERE c.item_id = $id;
        """;

    private const string SelectByBarcodeSql = """
        SELECT c.item_id, c.name, c.barcode, c.sale_price, c.margin_percent, c.is_archived, i.quantity, i.total_cost
        FROM catalog_items AS c
        JOIN inventory_items AS i ON i.id = c.item_id
        WHERE c.barcode = $barcode;
        """;

    /// <summary>
    /// instr() on an empty needle returns 1 and would match every name, which is why Search never
    /// sends empty text. Barcodes must match exactly, while names are matched as lowercase
    /// substrings. LIMIT applies after the name ordering, so the cap keeps the first 50 names.
    /// </summary>
    private const string SelectSearchSql = """
        SELECT c.item_id, c.name, c.barcode, c.sale_price, c.margin_percent, c.is_archived, i.quantity, i.total_cost
        FROM catalog_items AS c
        JOIN inventory_items AS i ON i.id = c.item_id
        WHERE ($include = 1 OR c.is_archived = 0)
          AND (instr(lower(c.name), lower($text)) > 0 OR c.barcode = $text)
        ORDER BY c.name
        LIMIT 50;
        """;

    private const string SelectAllSql = """
        SELECT c.item_id, c.name, c.barcode, c.sale_price, c.margin_percent, c.is_archived, i.quantity, i.total_cost
        FROM catalog_items AS c
        JOIN inventory_items AS i ON i.id = c.item_id
        WHERE ($include = 1 OR c.is_archived = 0)
        ORDER BY c.name;
        """;

    /// <summary>
    /// Reads only catalog_items with no inventory join, so a row is returned even when its
    /// inventory row is absent.
    /// </summary>
    private const string SelectGateSql = "SELECT sale_price, is_archived FROM catalog_items WHERE item_id = $id;";

    /// <summary>
    /// The new inventory id becomes the catalog item's id, which ties the two rows one to one.
    /// </summary>
    private const string InsertInventorySql =
        "INSERT INTO inventory_items (quantity, total_cost) VALUES (0, 0) RETURNING id;";

    private const string InsertCatalogSql = """
        INSERT INTO catalog_items (item_id, name, barcode, sale_price, margin_percent, is_archived, created_at_utc_ms)
        VALUES ($itemId, $name, $barcode, $salePrice, $margin, 0, $createdAt);
        """;

    private const string UpdateCatalogSql = """
        UPDATE catalog_items SET name = $name, barcode = $barcode, sale_price = $salePrice,
                         margin_percent = $margin
        WHERE item_id = $itemId;
        """;

    private const string UpdateArchivedSql = "UPDATE catalog_items SET is_archived = $archived WHERE item_id = $itemId;";

    private readonly BrimelorDatabase _database;

    /// <summary>
    /// Created only inside this assembly, and it shares the database's connection and clock.
    /// </summary>
    internal CatalogBook(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>Opens a catalog item with zero stock and no cost.</summary>
    /// <exception cref="ArgumentException">Invalid request: name, barcode, price, or margin rules.</exception>
    /// <exception cref="InvalidOperationException">Name or barcode already taken.</exception>
    /// <exception cref="UnauthorizedAccessException">No open session or catalog permission.</exception>
    public CatalogItem Add(UserSession session, CatalogItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        // The session is checked before any transaction; the permission is checked again inside
        // the write with that transaction's connection.
        UserDirectory.RequireOpenSession(_database, session);

        // Normalization first: a request the rules refuse never opens a write transaction.
        var normalized = CatalogRules.Normalize(request);

        var itemId = LedgerTransaction.Write(
            _database,
            connection =>
            {
                var actor = UserDirectory.Authorize(connection, session, Permission.ManageCatalog);

                // The duplicate check runs in the same write as the insert, so no other write can
                // claim the name or barcode in between.
                if (NameUsed(connection, normalized.Name) || BarcodeUsed(connection, normalized.Barcode))
                {
                    throw new InvalidOperationException("A catalog item with this name or barcode already exists.");
                }

                var now = _database.Clock.GetUtcNow();
                // Order matters: the catalog row needs the id returned by the inventory insert.
                var itemId = InsertInventory(connection);
                InsertCatalog(connection, itemId, normalized, now);
                AuditLog.Append(connection, new AuditRequest(
                    actor.Id, AuditAction.CatalogItemCreated, itemId, normalized.SalePrice, normalized.Name), now);

                return itemId;
            });

        // Read back after the write returns, through the shared connection, so the result is what
        // was actually stored.
        return Find(itemId) ?? throw new InvalidOperationException("The saved catalog item could not be read back.");
    }

    /// <summary>
    /// Changes what an item is called, what it is scanned as, and what it sells for.
    /// Quantities never come through here.
    /// </summary>
    /// <returns>The item as stored afterwards; a real change is audited.</returns>
    /// <exception cref="ArgumentException">Invalid request: name, barcode, price, or margin rules.</exception>
    /// <exception cref="InvalidOperationException">
    /// The name or barcode already belongs to another item.
    /// </exception>
    /// <exception cref="KeyNotFoundException">No such catalog item.</exception>
    /// <exception cref="UnauthorizedAccessException">No open session or catalog permission.</exception>
    public CatalogItem Update(UserSession session, long itemId, CatalogItemRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        UserDirectory.RequireOpenSession(_database, session);

        // Normalized before the write is opened, exactly like the intake: a rejected
        // change never opens a write transaction.
        var normalized = CatalogRules.Normalize(request);

        // The bool only tells whether anything was written; the caller gets the stored item either
        // way.
        LedgerTransaction.Write<bool>(
            _database,
            connection =>
            {
                var actor = UserDirectory.Authorize(connection, session, Permission.ManageCatalog);

                var current = ReadById(connection, itemId)
                    ?? throw new KeyNotFoundException("No catalog item has this id.");

                // Excluding the item itself lets an edit keep its current name or barcode.
                if (NameUsed(connection, normalized.Name, exceptItemId: itemId)
                    || BarcodeUsed(connection, normalized.Barcode, exceptItemId: itemId))
                {
                    throw new InvalidOperationException("Another catalog item uses this name or barcode.");
                }

                // An unchanged request writes nothing and adds no audit entry, yet the stored item
                // is still returned.
                if (current.Name == normalized.Name
                    && current.Barcode == normalized.Barcode
                    && current.SalePrice == normalized.SalePrice
                    && current.MarginPercent == normalized.MarginPercent)
                {
                    return false;
                }

                var now = _database.Clock.GetUtcNow();
                UpdateCatalog(connection, itemId, normalized);
                AuditLog.Append(connection, new AuditRequest(
                    actor.Id, AuditAction.CatalogItemChanged, itemId, normalized.SalePrice, normalized.Name), now);

                return true;
            });

        return Find(itemId) ?? throw new InvalidOperationException("The saved catalog item could not be read back.");
    }

    /// <summary>
    /// Archives an item or shows it in the working lists again; a real change is audited.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No such catalog item.</exception>
    /// <exception cref="UnauthorizedAccessException">No open session or catalog permission.</exception>
    public void SetArchived(UserSession session, long itemId, bool archived)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        LedgerTransaction.Write<bool>(
            _database,
            connection =>
            {
                var actor = UserDirectory.Authorize(connection, session, Permission.ManageCatalog);

                var current = ReadById(connection, itemId)
                    ?? throw new KeyNotFoundException("No catalog item has this id.");

                // Setting the flag it already has is a no-op and is not audited.
                if (current.IsArchived == archived)
                {
                    return false;
                }

                var now = _database.Clock.GetUtcNow();
                UpdateArchived(connection, itemId, archived);
                // The audit amount records the new state: 1 for archived, 0 for restored.
                AuditLog.Append(connection, new AuditRequest(
                    actor.Id, AuditAction.CatalogItemArchiveChanged, itemId, archived ? 1 : 0, null), now);

                return true;
            });
    }

    /// <summary>Reads one catalog item; null if there is no such item.</summary>
    public CatalogItem? Find(long itemId)
    {
        using var command = _database.Connection.CreateCommand();
        command.CommandText = SelectByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = itemId;

        using var reader = command.ExecuteReader();

        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>
    /// The item scanned by one barcode; null if nothing carries it. Lookup works for
    /// archived items too.
    /// </summary>
    public CatalogItem? FindByBarcode(string barcode)
    {
        ArgumentNullException.ThrowIfNull(barcode);

        string normalized;
        try
        {
            // The null-forgiving operator only silences the compiler; a null result is handled
            // just below.
            normalized = CatalogRules.NormalizeBarcode(barcode)!;
        }
        catch (ArgumentException)
        {
            // NormalizeBarcode rejects text that cannot be a barcode, and the lookup treats that
            // as "no match" rather than an error.
            return null; // Not a barcode at all, so nothing carries it.
        }

        if (normalized is null)
        {
            return null;
        }

        using var command = _database.Connection.CreateCommand();
        command.CommandText = SelectByBarcodeSql;
        command.Parameters.Add("$barcode", SqliteType.Text).Value = normalized;

        using var reader = command.ExecuteReader();

        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>
    /// Items whose name contains the text (case-insensitive) or whose barcode matches it
    /// exactly, name ascending, at most 50. Whitespace-only text returns nothing.
    /// </summary>
    public IReadOnlyList<CatalogItem> Search(string text, bool includeArchived)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();

        // Also prevents instr() from matching every name when given empty text.
        if (trimmed.Length == 0)
        {
            return Array.Empty<CatalogItem>();
        }

        using var command = _database.Connection.CreateCommand();
        command.CommandText = SelectSearchSql;
        command.Parameters.Add("$text", SqliteType.Text).Value = trimmed;
        // The flag is sent as the integers 1 or 0, because the SQL compares it with 1.
        command.Parameters.Add("$include", SqliteType.Integer).Value = includeArchived ? 1L : 0L;

        return ReadAll(command);
    }

    /// <summary>
    /// Every catalog item, name ascending: archived ones only if asked. Unlike
    /// <see cref="Search"/> there is no cap.
    /// </summary>
    public IReadOnlyList<CatalogItem> List(bool includeArchived)
    {
        using var command = _database.Connection.CreateCommand();
        command.CommandText = SelectAllSql;
        command.Parameters.Add("$include", SqliteType.Integer).Value = includeArchived ? 1L : 0L;

        return ReadAll(command);
    }

    /// <summary>
    /// Every item, archived ones included, with its stock and what that stock cost,
    /// name ascending.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">No open session or inventory permission.</exception>
    public IReadOnlyList<StockLine> Stock(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        // Permission check and row reads happen in one read, so the stock list matches one state
        // of the database.
        return LedgerTransaction.Read(
            _database,
            connection =>
            {
                UserDirectory.Authorize(connection, session, Permission.ViewReports);

                using var command = connection.CreateCommand();
                command.CommandText = SelectAllSql;
                command.Parameters.Add("$include", SqliteType.Integer).Value = 1L;

                using var reader = command.ExecuteReader();
                var lines = new List<StockLine>();

                while (reader.Read())
                {
                    var item = ReadRow(reader);
                    // Columns 6 and 7 are the inventory quantity and total cost, per the shared
                    // column order.
                    var stock = new InventoryItem(reader.GetInt64(6), reader.GetInt64(7));
                    lines.Add(StockValuation.Line(item, stock));
                }

                return lines;
            });
    }

    /// <summary>
    /// The sale price suggested for the item right now, from its last dirham purchase,
    /// the rate for today, and the item's margin.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">No open session or catalog permission.</exception>
    /// <exception cref="InvalidOperationException">
    /// The item has no dirham purchase to suggest a price from, or no rate applies to today.
    /// </exception>
    /// <exception cref="KeyNotFoundException">No such catalog item.</exception>
    public long SuggestedPrice(UserSession session, long itemId)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        return LedgerTransaction.Read(
            _database,
            connection =>
            {
                UserDirectory.Authorize(connection, session, Permission.ManageCatalog);

                var item = ReadById(connection, itemId)
                    ?? throw new KeyNotFoundException("No catalog item has this id.");
                // A null result means none of the item's purchases yields a dirham unit cost.
                var dirham = Purchases.LastDirhamUnitCostFils(PurchaseLedger.ReadByItem(connection, itemId));

                if (dirham is null)
                {
                    throw new InvalidOperationException(
                        "This item has no dirham purchase to suggest a price from.");
                }

                var now = _database.Clock.GetUtcNow();
                // The rate lookup and the rate choice use the same instant, so both name the same
                // business day.
                var rates = DirhamRateBook.ReadUpTo(connection, BusinessCalendar.DayOf(now));
                var rate = DirhamRates.RequireFor(BusinessCalendar.DayOf(now), rates);

                return DirhamRates.SuggestedSellPrice(rate, now, dirham.Value, item.MarginPercent);
            });
    }

    /// <summary>The sale price and archived flag of one item; null if there is no such item.</summary>
    internal static (long SalePrice, bool IsArchived)? ReadGate(SqliteConnection connection, long itemId)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var command = connection.CreateCommand();
        command.CommandText = SelectGateSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = itemId;

        using var reader = command.ExecuteReader();

        // Any nonzero stored flag counts as archived.
        return reader.Read() ? (reader.GetInt64(0), reader.GetInt64(1) != 0) : null;
    }

    private static IReadOnlyList<CatalogItem> ReadAll(SqliteCommand command)
    {
        using var reader = command.ExecuteReader();
        var items = new List<CatalogItem>();

        while (reader.Read())
        {
            items.Add(ReadRow(reader));
        }

        return items;
    }

    private static CatalogItem ReadRow(SqliteDataReader reader)
    {
        try
        {
            // MarginPercent is a 32-bit value: out-of-range storage is an inconsistency,
            // never a narrowing cast.
            var margin = reader.GetInt64(4);

            // Checked before the cast so an oversized stored margin cannot silently wrap.
            if (margin is < int.MinValue or > int.MaxValue)
            {
                throw Inconsistent();
            }

            return new CatalogItem(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetInt64(3),
                (int)margin,
                reader.GetInt64(5) != 0,
                reader.GetInt64(6));
        }
        catch (ArgumentException)
        {
            // An argument error while building the item is reported as damaged stored data, not as
            // a caller error.
            throw Inconsistent();
        }
    }

    private static CatalogItem? ReadById(SqliteConnection connection, long itemId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = itemId;

        using var reader = command.ExecuteReader();

        return reader.Read() ? ReadRow(reader) : null;
    }

    internal static bool NameUsed(SqliteConnection connection, string name, long? exceptItemId = null)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (SELECT 1 FROM catalog_items WHERE name = $name AND item_id IS NOT $except);
            """;
        command.Parameters.Add("$name", SqliteType.Text).Value = name;
        command.Parameters.Add("$except", SqliteType.Integer).Value = exceptItemId ?? -1;

        // EXISTS yields the integer 0 or 1, which arrives as a long.
        return (long)command.ExecuteScalar()! != 0;
    }

    internal static bool BarcodeUsed(SqliteConnection connection, string? barcode, long? exceptItemId = null)
    {
        // Barcodeless items never collide with each other.
        if (barcode is null)
        {
            return false;
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (SELECT 1 FROM catalog_items WHERE barcode = $barcode AND item_id IS NOT $except);
            """;
        command.Parameters.Add("$barcode", SqliteType.Text).Value = barcode;
        command.Parameters.Add("$except", SqliteType.Integer).Value = exceptItemId ?? -1;

        return (long)command.ExecuteScalar()! != 0;
    }

    internal static long InsertInventory(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertInventorySql;

        return (long)command.ExecuteScalar()!;
    }

    internal static void InsertCatalog(
        SqliteConnection connection,
        long itemId,
        CatalogItemRequest normalized,
        DateTimeOffset now)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertCatalogSql;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = itemId;
        command.Parameters.Add("$name", SqliteType.Text).Value = normalized.Name;
        // A null barcode is written as SQL NULL, not as an empty string.
        command.Parameters.Add("$barcode", SqliteType.Text).Value = (object?)normalized.Barcode ?? DBNull.Value;
        command.Parameters.Add("$salePrice", SqliteType.Integer).Value = normalized.SalePrice;
        command.Parameters.Add("$margin", SqliteType.Integer).Value = normalized.MarginPercent;
        // Stored as Unix milliseconds in UTC, taken from the same instant as the audit entry.
        command.Parameters.Add("$createdAt", SqliteType.Integer).Value = now.ToUnixTimeMilliseconds();

        command.ExecuteNonQuery();
    }

    private static void UpdateCatalog(
        SqliteConnection connection,
        long itemId,
        CatalogItemRequest normalized)
    {
        using var command = connection.CreateCommand();
        command.CommandText = UpdateCatalogSql;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = itemId;
        command.Parameters.Add("$name", SqliteType.Text).Value = normalized.Name;
        command.Parameters.Add("$barcode", SqliteType.Text).Value = (object?)normalized.Barcode ?? DBNull.Value;
        command.Parameters.Add("$salePrice", SqliteType.Integer).Value = normalized.SalePrice;
        command.Parameters.Add("$margin", SqliteType.Integer).Value = normalized.MarginPercent;

        command.ExecuteNonQuery();
    }

    private static void UpdateArchived(SqliteConnection connection, long itemId, bool archived)
    {
        using var command = connection.CreateCommand();
        command.CommandText = UpdateArchivedSql;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = itemId;
        command.Parameters.Add("$archived", SqliteType.Integer).Value = archived ? 1L : 0L;

        command.ExecuteNonQuery();
    }

    private static InvalidDataException Inconsistent()
    {
        return new InvalidDataException(InconsistentMessage);
    }
}
