namespace Brimelor.Core;

/// <summary>
/// Turns a cart into a priced, costed sale without touching storage. The stock dictionary and its
/// items are only read; every change lands in StockAfter.
/// </summary>
public static class Sale
{
    public static SaleComputation Compute(
        IReadOnlyList<SaleLineRequest> lines,
        IReadOnlyDictionary<long, InventoryItem> stock,
        long discount,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(stock);

        // Takes one snapshot of the lines, so every pass below sees the same list even if the
        // caller's list changes.
        var lineArray = lines.ToArray();
        if (lineArray.Length == 0)
            throw new ArgumentException("A sale needs at least one line.", nameof(lines));
        foreach (var line in lineArray)
        {
            if (line is null)
                throw new ArgumentException("Lines must not contain null.", nameof(lines));
        }

        // A nonzero offset is refused rather than converted, so every sale time reaching
        // SaleComputation has offset zero.
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Sale time must be in UTC (offset 0).", nameof(nowUtc));
        ArgumentOutOfRangeException.ThrowIfNegative(discount);

        foreach (var line in lineArray)
        {
            if (line.Quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(lines), line.Quantity, $"Item {line.ItemId}: quantity must be positive.");
            if (line.UnitPrice < 0)
                throw new ArgumentOutOfRangeException(nameof(lines), line.UnitPrice, $"Item {line.ItemId}: unit price must not be negative.");
        }

        // Each line is checked and sold against the item's stock as it stood before the sale. Two
        // lines of one item could each pass the stock check alone and together sell more than
        // exists. stockAfter.Add would also throw on the repeat.
        var seen = new HashSet<long>();
        foreach (var line in lineArray)
        {
            if (!seen.Add(line.ItemId))
                throw new ArgumentException($"Item {line.ItemId} appears on more than one line.", nameof(lines));
        }

        var stockBefore = new InventoryItem[lineArray.Length];
        for (var i = 0; i < lineArray.Length; i++)
        {
            // A missing item throws KeyNotFoundException and a null entry throws
            // ArgumentException. Either stops the sale before anything is priced.
            if (!stock.TryGetValue(lineArray[i].ItemId, out var item))
                throw new KeyNotFoundException($"Item {lineArray[i].ItemId} is not in stock.");
            stockBefore[i] = item ?? throw new ArgumentException($"Stock entry for item {lineArray[i].ItemId} is null.", nameof(stock));
        }

        var revenue = new long[lineArray.Length];
        var subtotal = 0L;
        for (var i = 0; i < lineArray.Length; i++)
        {
            // These are checked, so an overflowing line total or subtotal throws OverflowException
            // instead of wrapping to a small or negative price.
            revenue[i] = checked(lineArray[i].Quantity * lineArray[i].UnitPrice);
            subtotal = checked(subtotal + revenue[i]);
        }

        // This keeps TotalAmount (subtotal − discount) at zero or more. A discount equal to the
        // subtotal is allowed and makes the sale free.
        if (discount > subtotal)
            throw new ArgumentOutOfRangeException(nameof(discount), discount, "Discount must not be more than the invoice subtotal.");

        // Every line is checked against stock before any is sold, so one short item throws before
        // any line is costed.
        for (var i = 0; i < lineArray.Length; i++)
        {
            if (lineArray[i].Quantity > stockBefore[i].Quantity)
                throw new InsufficientStockException(lineArray[i].ItemId, lineArray[i].Quantity, stockBefore[i].Quantity);
        }

        var stockAfter = new Dictionary<long, InventoryItem>(lineArray.Length);
        var lineCosts = new long[lineArray.Length];
        for (var i = 0; i < lineArray.Length; i++)
        {
            // Sells from a copy of the item, so the caller's InventoryItem keeps its quantity and
            // cost.
            var next = new InventoryItem(stockBefore[i].Quantity, stockBefore[i].TotalCost);
            // Sell returns the cost of the units taken out. That becomes the line's cost and part
            // of TotalCost.
            lineCosts[i] = next.Sell(lineArray[i].Quantity);
            stockAfter.Add(lineArray[i].ItemId, next);
        }

        // Each line's revenue weights its share of the discount. SaleQuote runs the same split on
        // the same revenues, so the quote and the saved invoice agree.
        var discounts = DiscountAllocation.Allocate(revenue, discount);
        var invoiceLines = new InvoiceLine[lineArray.Length];
        var totalCost = 0L;
        for (var i = 0; i < lineArray.Length; i++)
        {
            // Line numbers start at 1 and follow the order of the request lines.
            invoiceLines[i] = new InvoiceLine(
                lineNumber: i + 1,
                itemId: lineArray[i].ItemId,
                quantity: lineArray[i].Quantity,
                unitPrice: lineArray[i].UnitPrice,
                discount: discounts[i],
                cost: lineCosts[i]);
            totalCost = checked(totalCost + lineCosts[i]);
        }

        return new SaleComputation(
            nowUtc,
            Array.AsReadOnly(invoiceLines),
            subtotal,
            discount,
            totalCost,
            new System.Collections.ObjectModel.ReadOnlyDictionary<long, InventoryItem>(stockAfter));
    }

    /// <summary>
    /// The mirror of Compute: same lines, same costs, opposite sign. Pure arithmetic, no
    /// precondition beyond the invoice being live; a voided invoice cannot be voided again,
    /// because returning its stock twice would invent goods.
    /// </summary>
    public static VoidComputation ComputeVoid(
        Invoice invoice,
        IReadOnlyDictionary<long, InventoryItem> stock,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(stock);
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Void time must be in UTC (offset 0).", nameof(nowUtc));
        if (invoice.IsVoided)
            throw new InvoiceAlreadyVoidedException(invoice.Id);

        var lines = invoice.Lines;
        var stockBefore = new InventoryItem[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            // Every item on the invoice needs a stock entry to return its units to; a missing one
            // stops the void.
            if (!stock.TryGetValue(lines[i].ItemId, out var item))
                throw new KeyNotFoundException($"Item {lines[i].ItemId} is not in stock.");
            stockBefore[i] = item ?? throw new ArgumentException($"Stock entry for item {lines[i].ItemId} is null.", nameof(stock));
        }

        var stockAfter = new Dictionary<long, InventoryItem>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var next = new InventoryItem(stockBefore[i].Quantity, stockBefore[i].TotalCost);
            // Goods come back at the cost recorded on the invoice line.
            next.ReturnStock(lines[i].Quantity, lines[i].Cost);
            // Add throws on a repeated item id, so the invoice's lines must name each item once,
            // as Compute builds them.
            stockAfter.Add(lines[i].ItemId, next);
        }

        return new VoidComputation(
            invoice,
            nowUtc,
            new System.Collections.ObjectModel.ReadOnlyDictionary<long, InventoryItem>(stockAfter));
    }
}

/// <summary>Everything Sale.Compute decided, before any of it touches storage.</summary>
public sealed class SaleComputation
{
    internal SaleComputation(
        DateTimeOffset createdAtUtc,
        IReadOnlyList<InvoiceLine> lines,
        long subtotal,
        long discount,
        long totalCost,
        IReadOnlyDictionary<long, InventoryItem> stockAfter)
    {
        CreatedAtUtc = createdAtUtc;
        Lines = lines;
        Subtotal = subtotal;
        Discount = discount;
        // Never negative when built by Compute, which caps the discount at the subtotal.
        TotalAmount = subtotal - discount;
        TotalCost = totalCost;
        // Profit may be negative, after a deep discount or a cost above the price, and is kept
        // that way. Subtract throws only on overflow.
        TotalProfit = Money.Subtract(TotalAmount, totalCost);
        StockAfter = stockAfter;
    }

    public DateTimeOffset CreatedAtUtc { get; }
    public IReadOnlyList<InvoiceLine> Lines { get; }
    public long Subtotal { get; }
    public long Discount { get; }
    public long TotalAmount { get; }
    public long TotalCost { get; }
    public long TotalProfit { get; }
    public IReadOnlyDictionary<long, InventoryItem> StockAfter { get; }
}

/// <summary>
/// The record itself checks nothing. The quantity, price and duplicate rules are applied by
/// Sale.Compute and SaleQuote.Compute.
/// </summary>
public sealed record SaleLineRequest(long ItemId, long Quantity, long UnitPrice);

/// <summary>How one invoice was paid and, for Bankak, the proof the payer showed.</summary>
/// <remarks>
/// A Bankak transfer carries its own proof; every other method carries none. The constructor
/// refuses the two mismatches — Bankak without proof, and proof beside cash — because a
/// paid invoice with an impossible payment record is the audit finding this app exists
/// to avoid.
/// </remarks>
public sealed class SalePayment
{
    public SalePayment(PaymentMethod method, BankTransfer? transfer = null, long? customerId = null)
    {
        // Enum.IsDefined refuses a number cast to PaymentMethod that names no member.
        if (!Enum.IsDefined(method))
            throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown payment method.");
        // True when exactly one side holds: Bank without a transfer, or a transfer beside any
        // other method.
        if ((method == PaymentMethod.Bank) != (transfer is not null))
            throw new ArgumentException(
                "A Bankak payment needs its transfer proof, and only a Bankak payment has one.",
                nameof(transfer));
        // A customer id, when given, must be 1 or more. Credit is the one method that cannot go
        // without one.
        if (customerId is { } customer)
            ArgumentOutOfRangeException.ThrowIfLessThan(customer, 1L, nameof(customerId));
        else if (method == PaymentMethod.Credit)
            throw new CustomerRequiredException();

        Method = method;
        Transfer = transfer;
        CustomerId = customerId;
    }

    /// <summary>
    /// Built once and shared. SalePayment has no setters, so one value serves every cash sale.
    /// </summary>
    public static SalePayment Cash { get; } = new(PaymentMethod.Cash);

    public PaymentMethod Method { get; }
    public BankTransfer? Transfer { get; }

    /// <summary>Who owes the debt; null for every paid sale.</summary>
    public long? CustomerId { get; }
}

/// <summary>
/// What the cashier sees while the cart is still an idea: the same discount split the
/// saved invoice will get, with nothing written anywhere.
/// </summary>
/// <remarks>
/// This is a projection of Compute, not a second pricing rule: the split, the subtotal
/// and the total are Compute's, run on the same lines. Stock is not checked here, because
/// a quote exists from the first scan on and must not ask for a database to add up a cart.
/// </remarks>
public sealed class SaleQuote
{
    /// <summary>
    /// Unlike Sale.Compute, an empty cart is a valid quote and no sale time is taken.
    /// </summary>
    public static SaleQuote Compute(
        IReadOnlyList<SaleLineRequest> lines,
        long discount)
    {
        ArgumentNullException.ThrowIfNull(lines);

        var requests = lines.ToArray();
        foreach (var line in requests)
        {
            if (line is null)
                throw new ArgumentException("Lines must not contain null.", nameof(lines));
        }

        var seen = new HashSet<long>();
        foreach (var line in requests)
        {
            if (!seen.Add(line.ItemId))
                throw new ArgumentException($"Item {line.ItemId} appears on more than one line.", nameof(lines));
        }

        foreach (var line in requests)
        {
            if (line.Quantity <= 0)
                throw new ArgumentOutOfRangeException(nameof(lines), line.Quantity, "Quantity must be positive.");
            if (line.UnitPrice < 0)
                throw new ArgumentOutOfRangeException(nameof(lines), line.UnitPrice, "Unit price must not be negative.");
        }

        ArgumentOutOfRangeException.ThrowIfNegative(discount);

        // Returns before the split, so Allocate is never called with no lines. An empty cart
        // totals zero.
        if (requests.Length == 0)
        {
            if (discount != 0)
                throw new ArgumentOutOfRangeException(nameof(discount), discount, "An empty cart can only have a zero discount.");
            return new SaleQuote(Array.Empty<QuoteLine>(), 0, 0, 0);
        }

        var revenue = new long[requests.Length];
        var subtotal = 0L;
        for (var i = 0; i < requests.Length; i++)
        {
            revenue[i] = checked(requests[i].Quantity * requests[i].UnitPrice);
            subtotal = checked(subtotal + revenue[i]);
        }

        if (discount > subtotal)
            throw new ArgumentOutOfRangeException(nameof(discount), discount, "Discount must not be more than the subtotal.");

        var discounts = DiscountAllocation.Allocate(revenue, discount);
        var quoteLines = new QuoteLine[requests.Length];
        for (var i = 0; i < requests.Length; i++)
        {
            quoteLines[i] = new QuoteLine(
                i + 1,
                requests[i].ItemId,
                requests[i].Quantity,
                requests[i].UnitPrice,
                revenue[i],
                discounts[i]);
        }

        return new SaleQuote(Array.AsReadOnly(quoteLines), subtotal, discount, subtotal - discount);
    }

    private SaleQuote(
        IReadOnlyList<QuoteLine> lines,
        long subtotal,
        long discount,
        long totalAmount)
    {
        Lines = lines;
        Subtotal = subtotal;
        Discount = discount;
        TotalAmount = totalAmount;
    }

    public IReadOnlyList<QuoteLine> Lines { get; }
    public long Subtotal { get; }
    public long Discount { get; }
    public long TotalAmount { get; }

    /// <summary>
    /// The change for a cash sale.
    /// </summary>
    /// <remarks>
    /// Handing over less than the total is refused, not clamped to zero: the cashier asked
    /// for the change and the till is short — that is a typo to fix, not a zero to accept.
    /// </remarks>
    public long ChangeDue(long received)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(received);
        // For example, a total of 85,000 piasters and 100,000 received gives 15,000 change.
        if (received < TotalAmount)
            throw new ArgumentException("The received amount is less than the total.", nameof(received));
        return received - TotalAmount;
    }
}

/// <summary>What returning an invoice's stock decided, before any of it touches storage.</summary>
public sealed class VoidComputation
{
    internal VoidComputation(
        Invoice invoice,
        DateTimeOffset voidedAtUtc,
        IReadOnlyDictionary<long, InventoryItem> stockAfter)
    {
        InvoiceId = invoice.Id;
        VoidedAtUtc = voidedAtUtc;
        // Every total is negated, so the void added to its invoice sums to zero. Checked, because
        // long.MinValue has no positive counterpart.
        Subtotal = checked(0 - invoice.Subtotal);
        Discount = checked(0 - invoice.Discount);
        TotalAmount = checked(0 - invoice.TotalAmount);
        TotalCost = checked(0 - invoice.TotalCost);
        TotalProfit = checked(0 - invoice.TotalProfit);
        StockAfter = stockAfter;
    }

    public long InvoiceId { get; }
    public DateTimeOffset VoidedAtUtc { get; }
    public long Subtotal { get; }
    public long Discount { get; }
    public long TotalAmount { get; }
    public long TotalCost { get; }
    public long TotalProfit { get; }
    public IReadOnlyDictionary<long, InventoryItem> StockAfter { get; }
}
