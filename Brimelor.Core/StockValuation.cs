namespace Brimelor.Core;

/// <summary>Builds a stock line and refuses a catalog and inventory that disagree on quantity.</summary>
public static class StockValuation
{
    public static StockLine Line(CatalogItem item, InventoryItem stock)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(stock);
        // A mismatch throws rather than picking a side. The line's quantity and costs then all
        // come from the inventory record.
        if (item.Quantity != stock.Quantity)
        {
            throw new ArgumentException("The catalog quantity differs from the inventory quantity.", nameof(stock));
        }

        return new StockLine(item.ItemId, item.Name, stock.Quantity, stock.TotalCost, stock.AverageCost);
    }
}
