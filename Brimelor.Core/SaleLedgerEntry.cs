namespace Brimelor.Core;

/// <summary>
/// One sale ledger row as the cashbox sees it: an invoice (non-negative
/// amounts, discount at most the subtotal) or a void (non-positive amounts,
/// discount at least the subtotal), with its totals and payment method.
/// </summary>
public sealed class SaleLedgerEntry
{
    public SaleLedgerEntry(
        long id, bool isVoid, DateTimeOffset atUtc,
        long subtotal, long discount, long totalAmount, long totalCost, long totalProfit,
        PaymentMethod paymentMethod = PaymentMethod.Cash)
    {
        // An undefined payment method is rejected here.
        if (!Enum.IsDefined(paymentMethod))
        {
            throw new ArgumentOutOfRangeException(nameof(paymentMethod), paymentMethod, "Unknown payment method.");
        }
        PaymentMethod = paymentMethod;
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        BusinessCalendar.RequireUtc(atUtc, nameof(atUtc));
        // A void mirrors an invoice. Invoice: subtotal 500, discount 50 gives 450. Void: subtotal
        // -500, discount -50 gives -450. Both rules keep the total on the row's own side of zero.
        if (isVoid
            ? subtotal > 0 || discount > 0 || totalCost > 0 || discount < subtotal
            : subtotal < 0 || discount < 0 || totalCost < 0 || discount > subtotal)
        {
            throw new ArgumentException(
                isVoid
                    ? "A void row must have non-positive amounts with discount >= subtotal."
                    : "An invoice row must have non-negative amounts with discount <= subtotal.",
                nameof(subtotal));
        }
        // Overflow throws OverflowException, not ArgumentException.
        if (totalAmount != checked(subtotal - discount))
        {
            throw new ArgumentException("totalAmount is not subtotal - discount.", nameof(totalAmount));
        }
        // Profit carries no sign rule, so a sale below cost is valid.
        if (totalProfit != checked(totalAmount - totalCost))
        {
            throw new ArgumentException("totalProfit is not totalAmount - totalCost.", nameof(totalProfit));
        }

        Id = id;
        IsVoid = isVoid;
        AtUtc = atUtc;
        Subtotal = subtotal;
        Discount = discount;
        TotalAmount = totalAmount;
        TotalCost = totalCost;
        TotalProfit = totalProfit;
    }

    public PaymentMethod PaymentMethod { get; }
    public long Id { get; }
    public bool IsVoid { get; }
    public DateTimeOffset AtUtc { get; }
    public long Subtotal { get; }
    public long Discount { get; }
    public long TotalAmount { get; }
    public long TotalCost { get; }
    public long TotalProfit { get; }
}
