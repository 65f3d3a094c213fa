namespace Brimelor.Core;

/// <summary>
/// The outcome of applying an Excel import.
/// </summary>
/// <param name="NewItems">Brand-new items created.</param>
/// <param name="Lines">Purchase lines booked.</param>
/// <param name="Pieces">Total pieces received across all lines.</param>
/// <param name="TotalCostPiasters">Total cost of every line booked, in piasters.</param>
public sealed record ExcelImportResult(int NewItems, int Lines, long Pieces, long TotalCostPiasters);
