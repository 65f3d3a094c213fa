namespace Brimelor.Core;

/// <summary>
/// What an imported stock sheet row does: adds a new item, adds stock to an existing one, or is in error.
/// </summary>
public enum ExcelRowStatus
{
    /// <summary>
    /// Starts at 1, so the default zero names no status.
    /// </summary>
    New = 1,
    AddStock,
    Error,
}
