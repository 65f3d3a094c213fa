using System.Collections.Generic;

namespace Brimelor.Core;

/// <summary>
/// One parsed Excel workbook used to bulk-load items: its rows in sheet order, with counts and cost
/// totals over them. A row that is not importable records <see cref="ExcelRowStatus.Error"/>
/// rather than failing the whole workbook.
/// </summary>
/// <param name="FileName">The uploaded workbook's file name, carried through for display.</param>
/// <param name="Rows">Every parsed data row — importable or not — in sheet order.</param>
/// <param name="RowCount">How many <paramref name="Rows"/> there are.</param>
/// <param name="NewCount">How many are brand-new items.</param>
/// <param name="AddStockCount">How many are existing-item stock additions.</param>
/// <param name="ErrorCount">How many are not importable (<see cref="ExcelRowStatus.Error"/>).</param>
/// <param name="TotalCostPiasters">Total cost, in piasters.</param>
/// <param name="RatePiastersPerDirham">
/// The conversion rate in piasters per dirham, when there is one, else <c>null</c>.
/// </param>
public sealed record ExcelImportFile(
    string FileName,
    IReadOnlyList<ExcelImportRow> Rows,
    int RowCount,
    int NewCount,
    int AddStockCount,
    int ErrorCount,
    long TotalCostPiasters,
    long? RatePiastersPerDirham);
