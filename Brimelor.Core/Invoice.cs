namespace Brimelor.Core;

/// <summary>One invoice as stored: its identity, its paper number, its creation instant, its lines, and whether it is voided.</summary>
/// <remarks>
/// This type builds one from stored fields and enforces that its lines form a
/// whole invoice: at least one, line numbers 1..n in list order, no item twice,
/// and a discount allocation that is exactly <see cref="DiscountAllocation"/>'s.
/// Subtotal, Discount, TotalAmount, TotalCost and TotalProfit are the derived
/// sums. A voided invoice is one whose VoidedAtUtc is set.
/// </remarks>
public sealed class Invoice
{
    /// <param name="id">The stored id; at least one.</param>
    /// <param name="number">The invoice's paper number; at least one.</param>
    /// <param name="createdAtUtc">Creation instant, in UTC; local dates are derived from it by <see cref="BusinessCalendar"/>.</param>
    /// <param name="lines">The invoice's lines, in list order; at least one, numbered 1..n, discounts allocated per <see cref="DiscountAllocation"/>.</param>
    /// <param name="voidedAtUtc">The void instant in UTC, or null.</param>
    /// <param name="paymentMethod">How the invoice was paid; cash by default.</param>
    /// <param name="bankTransfer">The Bankak transaction proof; required exactly when <paramref name="paymentMethod"/> is Bank, null otherwise.</param>
    /// <param name="customerId">The customer id, at least one when set; required for a credit invoice.</param>
    public Invoice(
        long id,
        long number,
        DateTimeOffset createdAtUtc,
        IReadOnlyList<InvoiceLine> lines,
        DateTimeOffset? voidedAtUtc,
        PaymentMethod paymentMethod = PaymentMethod.Cash,
        BankTransfer? bankTransfer = null,
        long? customerId = default)
    {
        // Any method may name a customer, but credit must.
        if (customerId is { } account)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(account, 1);
        }
        else if (paymentMethod == PaymentMethod.Credit)
        {
            throw new ArgumentException("A credit invoice needs its customer.", nameof(customerId));
        }

        CustomerId = customerId;
        if (!Enum.IsDefined(paymentMethod))
        {
            throw new ArgumentOutOfRangeException(nameof(paymentMethod), paymentMethod, "Unknown payment method.");
        }

        // Proof exists exactly on a Bank invoice. Proof on cash or credit is refused as firmly as
        // a Bank invoice without proof.
        if ((paymentMethod == PaymentMethod.Bank) != (bankTransfer is not null))
        {
            throw new ArgumentException(
                "A Bankak invoice needs its transfer proof, and only a Bankak invoice has one.",
                nameof(bankTransfer));
        }

        PaymentMethod = paymentMethod;
        BankTransfer = bankTransfer;
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentNullException.ThrowIfNull(lines);
        // Only the offset is tested, so any instant expressed at offset zero passes.
        if (createdAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Creation time must be in UTC (offset 0).", nameof(createdAtUtc));
        }

        if (voidedAtUtc is { } voided && voided.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("Void time must be in UTC (offset 0).", nameof(voidedAtUtc));
        }

        // ToArray makes a new array, so the lines are read once and later changes to the caller's
        // list cannot reach the stored invoice.
        var materialized = lines.ToArray();
        if (materialized.Length == 0)
        {
            throw new ArgumentException("An invoice needs at least one line.", nameof(lines));
        }

        var seen = new HashSet<long>();
        var amounts = new long[materialized.Length];
        long subtotal = 0;
        long discount = 0;
        long totalCost = 0;
        for (var i = 0; i < materialized.Length; i++)
        {
            var line = materialized[i] ?? throw new ArgumentException("Lines must not contain null.", nameof(lines));
            // Numbering must match position exactly. A gap, a repeat or a reordering fails here.
            if (line.LineNumber != i + 1)
            {
                throw new ArgumentException(
                    $"Line {i + 1} has line number {line.LineNumber}; expected 1..n in list order.",
                    nameof(lines));
            }

            // Each item appears on at most one line, so all units of one item sit on a single
            // line.
            if (!seen.Add(line.ItemId))
            {
                throw new ArgumentException($"Item {line.ItemId} appears on more than one line.", nameof(lines));
            }

            amounts[i] = line.Amount;
            subtotal = checked(subtotal + line.Amount);
            discount = checked(discount + line.Discount);
            totalCost = checked(totalCost + line.Cost);
        }

        // The lines' own discounts are summed, reallocated, and compared line by line. Only the
        // one split DiscountAllocation produces is accepted. For example, with amounts 100, 100,
        // 100, the shares 3, 4, 3 pass and 4, 3, 3 fail.
        var allocation = DiscountAllocation.Allocate(amounts, discount);
        for (var i = 0; i < materialized.Length; i++)
        {
            if (materialized[i].Discount != allocation[i])
            {
                throw new ArgumentException(
                    $"Line {i + 1} discount {materialized[i].Discount} differs from the allocated share {allocation[i]}.",
                    nameof(lines));
            }
        }

        Id = id;
        Number = number;
        CreatedAtUtc = createdAtUtc;
        Lines = Array.AsReadOnly(materialized);
        Subtotal = subtotal;
        Discount = discount;
        // Each line's discount is at most its amount, so the total discount is at most the
        // subtotal. This difference is never negative and cannot overflow.
        TotalAmount = subtotal - discount;
        TotalCost = totalCost;
        TotalProfit = Money.Subtract(TotalAmount, totalCost);
        VoidedAtUtc = voidedAtUtc;
    }

    /// <summary>How the invoice was paid: cash, bank, or credit.</summary>
    public PaymentMethod PaymentMethod { get; }

    /// <summary>The Bankak transaction proof; required exactly when <see cref="PaymentMethod"/> is Bank, null otherwise.</summary>
    public BankTransfer? BankTransfer { get; }

    /// <summary>The customer id, at least one when set; always set on a credit invoice.</summary>
    public long? CustomerId { get; }

    /// <summary>The stored id; at least one.</summary>
    public long Id { get; }

    /// <summary>The invoice's paper number; at least one.</summary>
    public long Number { get; }

    /// <summary>Creation instant, in UTC; local dates are derived from it by <see cref="BusinessCalendar"/>.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>The invoice's lines, in list order: at least one, numbered 1..n, discounts allocated per <see cref="DiscountAllocation"/>.</summary>
    public IReadOnlyList<InvoiceLine> Lines { get; }

    /// <summary>Sum of the lines' amounts, before the invoice discount.</summary>
    public long Subtotal { get; }

    /// <summary>Sum of the lines' discounts: the invoice-level discount, allocated pro-rata.</summary>
    public long Discount { get; }

    /// <summary>The amount the customer owes: <see cref="Subtotal"/> less <see cref="Discount"/>.</summary>
    public long TotalAmount { get; }

    /// <summary>Sum of the lines' costs.</summary>
    public long TotalCost { get; }

    /// <summary>The invoice's profit: <see cref="TotalAmount"/> less <see cref="TotalCost"/>.</summary>
    public long TotalProfit { get; }

    /// <summary>The void instant in UTC, or null.</summary>
    public DateTimeOffset? VoidedAtUtc { get; }

    /// <summary>True once the invoice is voided.</summary>
    public bool IsVoided => VoidedAtUtc is not null;
}
