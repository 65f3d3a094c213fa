/*
 * Immutable row for one cash movement: an identifier, preformatted text and a reversal flag.
 */
namespace Brimelor.App;

public sealed record CashMovementRow(long Id, string KindText, string AmountText, bool IsReversal);
