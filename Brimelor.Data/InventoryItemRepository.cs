using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// The stock rows of <c>inventory_items</c>: quantity on hand and its total cost. The ledgers read
/// and write them inside their own transactions, on the shared connection.
/// </summary>
public sealed class InventoryItemRepository
{
    private const string SelectSql = "SELECT quantity, total_cost FROM inventory_items WHERE id = $id;";

    private const string UpdateSql =
        "UPDATE inventory_items SET quantity = $quantity, total_cost = $totalCost WHERE id = $id;";

    private readonly BrimelorDatabase _database;

    internal InventoryItemRepository(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>The stock of the item, or <see langword="null" /> when no such row exists.</summary>
    public InventoryItem? Find(long itemId)
    {
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = itemId;
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        try
        {
            return new InventoryItem(reader.GetInt64(0), reader.GetInt64(1));
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException("A stored stock row is not consistent; the database may be damaged.");
        }
    }

    /// <summary>Stores the item's new stock; an unknown id is refused.</summary>
    internal void Update(long itemId, InventoryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = UpdateSql;
        command.Parameters.Add("$quantity", SqliteType.Integer).Value = item.Quantity;
        command.Parameters.Add("$totalCost", SqliteType.Integer).Value = item.TotalCost;
        command.Parameters.Add("$id", SqliteType.Integer).Value = itemId;
        if (command.ExecuteNonQuery() != 1)
        {
            throw new KeyNotFoundException($"Inventory item {itemId} does not exist.");
        }
    }
}
