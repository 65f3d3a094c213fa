using System;
using System.Collections.Generic;
using System.Linq;
using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>The path by which an outside spreadsheet becomes inventory: every line of a
/// workbook becomes a real purchase, recorded the same way the purchase screen records
/// one.</summary>
public sealed class ExcelImportBook
{
    private readonly BrimelorDatabase _database;

    internal ExcelImportBook(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Creates any new catalog line a row names and records every line of
    /// <paramref name="lines"/> as a purchase, all inside one transaction: a single line
    /// that cannot be recorded rolls back every line before it and every new item from
    /// the same workbook alike. The dirham rate in force is read once for the database
    /// clock's business day and used by every dirham line; nothing is recorded if any
    /// dirham line has no rate to cost it against.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="session"/>, <paramref name="lines"/>, or
    /// <paramref name="note"/> is null.
    /// </exception>
    /// <exception cref="SessionNotValidException">
    /// <paramref name="session"/> is not the open session; no
    /// write transaction has begun.
    /// </exception>
    /// <exception cref="PermissionDeniedException">
    /// The session's user lacks <see cref="Permission.ManageCatalog"/>,
    /// or its account is inactive. Nothing is recorded or created.
    /// </exception>
    /// <exception cref="ArgumentException">A line names neither a new item nor an item
    /// id.</exception>
    /// <exception cref="KeyNotFoundException">A line names an item that does not
    /// exist.</exception>
    /// <exception cref="InvalidOperationException">A dirham line with no rate on record,
    /// a disabled item, or a new item whose name or barcode is already in use.</exception>
    public ExcelImportResult Import(UserSession session, IReadOnlyList<ExcelImportLine> lines, string note)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(note);

        UserDirectory.RequireOpenSession(_database, session);

        return LedgerTransaction.Write(_database, connection =>
        {
            // Authorized inside the transaction. A refusal throws before any line or item is
            // written.
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ManageCatalog);
            // One instant for the whole workbook: the business day, every new item, every purchase
            // and every audit entry share it.
            DateTimeOffset now = _database.Clock.GetUtcNow();
            DateOnly day = BusinessCalendar.DayOf(now);

            DirhamRate? dirhamRate = null;
            // A workbook with only pound lines imports even when no dirham rate is on record.
            if (lines.Any(line => line.Currency == PurchaseCurrency.Dirham))
            {
                // RequireFor throws before any line is written when no rate is in force for the
                // day.
                dirhamRate = DirhamRates.RequireFor(day, DirhamRateBook.ReadUpTo(connection, day));
            }

            var created = 0;
            long quantity = 0;
            long totalCost = 0;
            foreach (ExcelImportLine line in lines)
            {
                long itemId;
                if (line.NewItem is not null)
                {
                    CatalogItemRequest request = CatalogRules.Normalize(line.NewItem);
                    // Checked on the transaction's connection. Two rows naming the same new item
                    // fail on the second, rolling back the first.
                    if (CatalogBook.NameUsed(connection, request.Name) || CatalogBook.BarcodeUsed(connection, request.Barcode))
                    {
                        throw new InvalidOperationException("A catalog item with this name or barcode already exists.");
                    }

                    // The inventory row comes first because its id keys the catalog row.
                    itemId = CatalogBook.InsertInventory(connection);
                    CatalogBook.InsertCatalog(connection, itemId, request, now);
                    AuditLog.Append(connection, new AuditRequest(
                        actor.Id, AuditAction.CatalogItemCreated, SubjectId: itemId,
                        Amount: request.SalePrice, Detail: request.Name), now);
                    created++;
                }
                else if (line.ItemId is not { } existingId)
                {
                    throw new ArgumentException("An import line has no item id.", nameof(lines));
                }
                else
                {
                    itemId = existingId;

                    // Re-importing a spreadsheet line for an item an administrator has
                    // disabled must not begin recording stock against an unstockable line.
                    PurchaseLedger.RequireActiveCatalog(connection, itemId);
                }

                InventoryItem item = _database.InventoryItems.Find(itemId)
                    ?? throw new KeyNotFoundException("No inventory item has this id.");

                // The non-null assertion holds because any dirham line made the rate lookup above
                // mandatory.
                PurchaseEntry entry = line.Currency == PurchaseCurrency.Dirham
                    ? Purchases.InDirhams(itemId, item, line.Quantity, line.UnitCostFils, dirhamRate!, note, now)
                    : Purchases.InPounds(itemId, item, line.Quantity, line.UnitCostPiasters, note, now);
                long id = PurchaseLedger.Insert(connection, entry);

                // Stock is updated per line after the item is read afresh, so a later line for the
                // same item starts from this line's StockAfter.
                _database.InventoryItems.Update(itemId, entry.StockAfter);
                AuditLog.Append(connection, new AuditRequest(
                    actor.Id, AuditAction.PurchaseRecorded, SubjectId: id, Amount: entry.TotalCost), now);

                // Checked arithmetic. An overflow throws out of Write, and the whole workbook is
                // recorded or none of it is.
                quantity = checked(quantity + line.Quantity);
                totalCost = checked(totalCost + entry.TotalCost);
            }

            // An empty workbook yields zero counts and never looks up a rate.
            return new ExcelImportResult(created, lines.Count, quantity, totalCost);
        });
    }
}
