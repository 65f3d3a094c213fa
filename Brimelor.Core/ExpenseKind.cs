namespace Brimelor.Core;

/// <summary>
/// The kind of an expense.
/// </summary>
public enum ExpenseKind
{
    /// <summary>
    /// A fixed one-off expense.
    /// </summary>
    Fixed = 1,

    /// <summary>
    /// A recurring expense.
    /// </summary>
    Recurring,

    /// <summary>
    /// An incidental expense.
    /// </summary>
    Incidental,
}
