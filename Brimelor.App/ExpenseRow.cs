using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Brimelor.Core;

namespace Brimelor.App;

/// <summary>One line of the expenses list, already in display form: a category, the amount with its
/// unit, where the figure came from, and — on the line that offsets another — a reversal marker,
/// because a negative number bare in the list reads as a discount, not a reversal.</summary>
public sealed record ExpenseRow(long Id, string CategoryName, string AmountText, string SourceText,
    bool IsReversal);
