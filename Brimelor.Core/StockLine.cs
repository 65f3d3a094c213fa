/*
 * A product's stock quantity together with its total and average cost.
 */
namespace Brimelor.Core;

public sealed record StockLine(
    long ItemId,
    string Name,
    long Quantity,
    long TotalCost,
    long AverageCost);
