/*
 * Ledgers purchases and their reversals in the purchases table and reads them back as one business
 * day's rows or as each item's last cost. Every public method checks that the session is open
 * before it opens a transaction, then authorises again inside the LedgerTransaction callback using
 * that callback's connection. A write then builds a PurchaseEntry through Purchases, inserts it,
 * sets the item's stock to the entry's StockAfter and appends an audit record with the same
 * instant. After Write returns, the new row is read back through Find. Every query selects the
 * shared Columns list, and ReadRow maps it by position.
 */
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// The signed purchase ledger, session-gated. Every write is a <see cref="Permission.RecordPurchase"/>
/// or <see cref="Permission.ReversePurchase"/> action; each write stamps its own instant so the
/// ledger and the audit log agree; and the item's stock is updated in the same transaction
/// as the ledger row. A purchase priced in DIRHAMS is ledgered against the business day's
/// dirham rate. An archived catalog item cannot be bought.
/// </summary>
public sealed class PurchaseLedger
{
    /// <summary>
    /// Text of the InvalidDataException that Inconsistent builds whenever ReadRow cannot turn a
    /// stored row into a Purchase.
    /// </summary>
    private const string InconsistentMessage = "A stored purchase is not consistent; the database may be damaged.";

    /// <summary>
    /// ReadRow reads these columns by ordinal, from 0 for id to 11 for reverses_id, so any change
    /// to this order must be made in ReadRow too.
    /// </summary>
    private const string Columns =
        "id, item_id, created_at_utc_ms, quantity, currency, unit_cost_fils, piasters_per_dirham, dirham_rate_id, unit_cost_piasters, total_cost, note, reverses_id";

    private const string SelectByIdSql = "SELECT " + Columns + " FROM purchases WHERE id = $id;";

    private const string SelectByItemSql =
        "SELECT " + Columns + " FROM purchases WHERE item_id = $itemId ORDER BY id;";

    // Whole-ledger read ordered by item then id — powers LastForEachItem without a
    // per-item round-trip.
    private const string SelectAllSql =
        "SELECT " + Columns + " FROM purchases ORDER BY item_id, id;";

    // All purchases with created_at_utc_ms in [start, end).
    private const string SelectInPeriodSql =
        "SELECT " + Columns + @"
FROM purchases
WHERE created_at_utc_ms >= $start AND created_at_utc_ms < $end
ORDER BY id;";

    /// <summary>
    /// EXISTS yields the integer 0 or 1, which HasReversal casts to long and compares with zero.
    /// </summary>
    private const string ExistsReversalSql =
        "SELECT EXISTS (SELECT 1 FROM purchases WHERE reverses_id = $id);";

    /// <summary>
    /// RETURNING id hands back the new row's id as the scalar result of Insert, and each $name here
    /// must match a parameter that Insert adds.
    /// </summary>
    private const string InsertSql =
        @"INSERT INTO purchases (item_id, created_at_utc_ms, quantity, currency, unit_cost_fils,
                       piasters_per_dirham, dirham_rate_id, unit_cost_piasters, total_cost, note, reverses_id)
VALUES ($itemId, $createdAt, $quantity, $currency, $unitFils, $rate, $rateId, $unitPiasters, $totalCost,
        $note, $reversesId)
RETURNING id;";

    private readonly BrimelorDatabase _database;

    internal PurchaseLedger(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>Ledger a purchase priced in DIRHAMS against the day's rate, authorised.</summary>
    public Purchase RecordInDirhams(UserSession session, long itemId, long quantity, long unitCostFils, string? note)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This open-session check runs before the write transaction starts, while the permission
        // check runs later on the transaction's own connection.
        UserDirectory.RequireOpenSession(_database, session);

        var id = LedgerTransaction.Write(_database, connection =>
        {
            // The authorised actor's Id is what the audit record names as the one who acted.
            var actor = UserDirectory.Authorize(connection, session, Permission.RecordPurchase);
            // The catalog gate runs before the inventory lookup, so a missing catalog row throws
            // KeyNotFoundException and an archived one throws InvalidOperationException before any
            // stock is read.
            RequireActiveCatalog(connection, itemId);
            var item = _database.InventoryItems.Find(itemId)
                       ?? throw new KeyNotFoundException("No inventory item has this id.");
            // The clock is read once, and this one instant is used for the entry, the business day
            // and the audit record, so the ledger and the audit log carry the same time.
            var now = _database.Clock.GetUtcNow();
            var businessDay = BusinessCalendar.DayOf(now);
            // Rates are loaded up to the business day of the purchase instant, and RequireFor
            // picks the one that applies to that day, so the rate depends on when the write runs
            // and not on any date the caller gives.
            var rate = DirhamRates.RequireFor(businessDay, DirhamRateBook.ReadUpTo(connection, businessDay));
            // Purchases.InDirhams works out the stored amounts, TotalCost and StockAfter from the
            // item as it was just read, together with the rate.
            var entry = Purchases.InDirhams(itemId, item, quantity, unitCostFils, rate, note, now);
            var generated = Insert(connection, entry);
            // Stock is overwritten with the entry's precomputed StockAfter rather than adjusted by
            // a delta.
            _database.InventoryItems.Update(itemId, entry.StockAfter);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.PurchaseRecorded,
                SubjectId: generated, Amount: entry.TotalCost), now);
            return generated;
        });

        // Find uses the database's own connection outside the callback, so the row is read only
        // after Write has returned, and a missing row becomes an InvalidOperationException.
        return Find(id) ?? throw new InvalidOperationException("The saved purchase could not be read back.");
    }

    /// <summary>Ledger a purchase priced in PIASTERS, no rate involved, authorised.</summary>
    public Purchase RecordInPounds(UserSession session, long itemId, long quantity, long unitCostPiasters, string? note)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        var id = LedgerTransaction.Write(_database, connection =>
        {
            var actor = UserDirectory.Authorize(connection, session, Permission.RecordPurchase);
            RequireActiveCatalog(connection, itemId);
            var item = _database.InventoryItems.Find(itemId)
                       ?? throw new KeyNotFoundException("No inventory item has this id.");
            var now = _database.Clock.GetUtcNow();
            // In a pound purchase no rate is read, so the entry's rate fields are left for Insert
            // to store as NULL.
            var entry = Purchases.InPounds(itemId, item, quantity, unitCostPiasters, note, now);
            var generated = Insert(connection, entry);
            _database.InventoryItems.Update(itemId, entry.StockAfter);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.PurchaseRecorded,
                SubjectId: generated, Amount: entry.TotalCost), now);
            return generated;
        });

        return Find(id) ?? throw new InvalidOperationException("The saved purchase could not be read back.");
    }

    /// <summary>Reverse a purchase exactly, authorised.</summary>
    public Purchase Reverse(UserSession session, long purchaseId, string? note)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        var id = LedgerTransaction.Write(_database, connection =>
        {
            var actor = UserDirectory.Authorize(connection, session, Permission.ReversePurchase);
            // The original row is read through the transaction's connection, so it is seen
            // together with the reversal check that follows.
            var original = ReadById(connection, purchaseId)
                           ?? throw new KeyNotFoundException("No purchase has this id.");
            // Whether some row already names this purchase in reverses_id is passed to
            // ComputeReversal, which decides what that means.
            var alreadyReversed = HasReversal(connection, purchaseId);
            // Reverse runs no catalog gate, so the item is found only by the original's ItemId.
            var item = _database.InventoryItems.Find(original.ItemId)
                       ?? throw new KeyNotFoundException("No inventory item has this id.");
            var now = _database.Clock.GetUtcNow();
            var reversal = Purchases.ComputeReversal(original, alreadyReversed, item, note, now);
            var generated = Insert(connection, reversal);
            _database.InventoryItems.Update(original.ItemId, reversal.StockAfter);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.PurchaseReversed,
                SubjectId: generated, Amount: reversal.TotalCost), now);
            return generated;
        });

        return Find(id) ?? throw new InvalidOperationException("The saved reversal could not be read back.");
    }

    /// <summary>Read one day's purchases in occurrence order, authorised.</summary>
    public IReadOnlyList<Purchase> ForDay(UserSession session, DateOnly businessDay)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        return LedgerTransaction.Read(_database, connection =>
        {
            // Reading a day's purchases requires the same RecordPurchase permission as recording
            // one.
            UserDirectory.Authorize(connection, session, Permission.RecordPurchase);
            // The day becomes a UTC period, and the query keeps rows with start <=
            // created_at_utc_ms < end, so a purchase made exactly at the end instant belongs to
            // the next day.
            var period = BusinessCalendar.Day(businessDay);
            using var command = connection.CreateCommand();
            command.CommandText = SelectInPeriodSql;
            command.Parameters.Add("$start", SqliteType.Integer).Value = period.StartUtc.ToUnixTimeMilliseconds();
            command.Parameters.Add("$end", SqliteType.Integer).Value = period.EndUtc.ToUnixTimeMilliseconds();

            using var reader = command.ExecuteReader();
            var list = new List<Purchase>();
            while (reader.Read())
            {
                list.Add(ReadRow(reader));
            }

            return list;
        });
    }

    /// <summary>Each item's current last cost, authorised.</summary>
    public IReadOnlyList<ItemLastCost> LastForEachItem(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        return LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.RecordPurchase);
            using var command = connection.CreateCommand();
            command.CommandText = SelectAllSql;
            using var reader = command.ExecuteReader();

            // Sorted by (item_id, id): gather each item's run into a scratch list, then hand the
            // rule its rows and emit that item's cost in whichever currency it was last bought at.
            var runs = new List<(
                long ItemId,
                List<Purchase> rows)>();
            // Because rows starts as null, the first row always opens a run, even when its item id
            // equals the starting value 0.
            long current = 0;
            List<Purchase>? rows = null;
            while (reader.Read())
            {
                var row = ReadRow(reader);
                // This relies on the ORDER BY item_id: for rows of items 3, 3 and 5, the first two
                // fill one run and the third opens a new one, giving (3, [a, b]) and (5, [c]).
                if (rows is null || row.ItemId != current)
                {
                    rows = [];
                    current = row.ItemId;
                    // The run holds the same list object that later Add calls fill, so rows added
                    // after this point still land in the run.
                    runs.Add((current, rows));
                }

                rows.Add(row);
            }

            var costs = new List<ItemLastCost>(runs.Count);
            foreach (var run in runs)
            {
                var itemId = run.ItemId;
                // If LastEffective returns null, the item is reported as Pound with both unit
                // costs null.
                var last = Purchases.LastEffective(run.rows);
                costs.Add(new ItemLastCost(
                    itemId,
                    last?.Currency ?? PurchaseCurrency.Pound,
                    last?.UnitCostFils,
                    last?.UnitCostPiasters));
            }

            return costs;
        });
    }

    // ----------------------------------------------------------- storage ----

    /// <summary>Load one item's purchases in ledger (occurrence) order.</summary>
    internal static IReadOnlyList<Purchase> ReadByItem(SqliteConnection connection, long itemId)
    {
        // Unlike the public readers, this helper checks no session or permission, and it uses the
        // connection the caller supplies.
        ArgumentNullException.ThrowIfNull(connection);
        using var command = connection.CreateCommand();
        command.CommandText = SelectByItemSql;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = itemId;

        using var reader = command.ExecuteReader();
        var list = new List<Purchase>();
        while (reader.Read())
        {
            list.Add(ReadRow(reader));
        }

        return list;
    }

    /// <summary>
    /// Find runs on the database's main connection, not a transactional one, and each Record and
    /// Reverse method calls it only after Write has returned.
    /// </summary>
    private Purchase? Find(long id)
    {
        using var command = _database.Connection.CreateCommand();
        command.CommandText = SelectByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;

        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>Load a ledger row inside a supplied connection (used by Reverse).</summary>
    private static Purchase? ReadById(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;

        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>Throw if the item is missing from the catalog or is an archived catalog row.</summary>
    internal static void RequireActiveCatalog(SqliteConnection connection, long itemId)
    {
        // A null gate means the catalog has no row for this id, which is kept apart from an
        // archived row.
        var gate = CatalogBook.ReadGate(connection, itemId)
                   ?? throw new KeyNotFoundException("No catalog item has this id.");
        if (gate.IsArchived)
        {
            throw new InvalidOperationException("An archived catalog item cannot be bought.");
        }
    }

    private static bool HasReversal(SqliteConnection connection, long purchaseId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = ExistsReversalSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = purchaseId;
        // The EXISTS result is cast straight to long, and any nonzero value means a reversal row
        // exists.
        return (long)command.ExecuteScalar()! != 0;
    }

    internal static long Insert(SqliteConnection connection, PurchaseEntry entry)
    {
        using var command = connection.CreateCommand();
        command.CommandText = InsertSql;
        command.Parameters.Add("$itemId", SqliteType.Integer).Value = entry.ItemId;
        // The instant is stored as whole Unix milliseconds, so anything finer is lost, and ReadRow
        // rebuilds it with FromUnixTimeMilliseconds.
        command.Parameters.Add("$createdAt", SqliteType.Integer).Value = entry.CreatedAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$quantity", SqliteType.Integer).Value = entry.Quantity;
        // The currency enum is stored as its underlying integer and cast back in ReadRow.
        command.Parameters.Add("$currency", SqliteType.Integer).Value = (long)entry.Currency;
        // Each nullable field is written as DBNull when absent, so SQL NULL marks what this entry
        // does not use.
        command.Parameters.Add("$unitFils", SqliteType.Integer).Value =
            entry.UnitCostFils is { } f ? f : DBNull.Value;
        command.Parameters.Add("$rate", SqliteType.Integer).Value =
            entry.PiastersPerDirham is { } r ? r : DBNull.Value;
        command.Parameters.Add("$rateId", SqliteType.Integer).Value =
            entry.DirhamRateId is { } rateId ? rateId : DBNull.Value;
        command.Parameters.Add("$unitPiasters", SqliteType.Integer).Value =
            entry.UnitCostPiasters is { } p ? p : DBNull.Value;
        command.Parameters.Add("$totalCost", SqliteType.Integer).Value = entry.TotalCost;
        command.Parameters.Add("$note", SqliteType.Text).Value =
            entry.Note is null ? DBNull.Value : entry.Note;
        command.Parameters.Add("$reversesId", SqliteType.Integer).Value =
            entry.ReversesId is { } reverses ? reverses : DBNull.Value;

        // The scalar is the id returned by RETURNING, cast to long.
        return (long)command.ExecuteScalar()!;
    }

    // Raw column values can carry what valid storage cannot promise; mapping one to a typed
    // exception reports the row as damaged.
    private static Purchase ReadRow(SqliteDataReader reader)
    {
        // An out-of-range stored millisecond value makes FromUnixTimeMilliseconds throw
        // ArgumentOutOfRangeException, which the ArgumentException catch turns into
        // InvalidDataException, as it does any ArgumentException or OverflowException raised while
        // the Purchase is built; other exceptions are not caught.
        try
        {
            return new Purchase(
                id: reader.GetInt64(0),
                itemId: reader.GetInt64(1),
                createdAtUtc: DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)),
                quantity: reader.GetInt64(3),
                currency: (PurchaseCurrency)reader.GetInt64(4),
                unitCostFils: reader.IsDBNull(5) ? null : reader.GetInt64(5),
                piastersPerDirham: reader.IsDBNull(6) ? null : reader.GetInt64(6),
                dirhamRateId: reader.IsDBNull(7) ? null : reader.GetInt64(7),
                unitCostPiasters: reader.IsDBNull(8) ? null : reader.GetInt64(8),
                totalCost: reader.GetInt64(9),
                note: reader.IsDBNull(10) ? null : reader.GetString(10),
                reversesId: reader.IsDBNull(11) ? null : reader.GetInt64(11));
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
    /// Each call builds a new exception carrying InconsistentMessage.
    /// </summary>
    private static InvalidDataException Inconsistent() => new(InconsistentMessage);
}
