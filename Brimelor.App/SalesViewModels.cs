/*
 * View models for a sales screen: an editable sale line with quantity stepping and removal, row
 * records for customer and item search lists, and a read-only receipt built from an invoice. A
 * sale line does not remove itself; it hands itself to a callback from whoever created it. Its
 * price, part and device strings come from static helpers on SaleViewModel. ReceiptViewModel
 * formats everything once in its constructor, so it does not follow later changes to the invoice.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class SaleLineViewModel : ObservableObject
{
    private readonly Action<SaleLineViewModel> _remove;
    [ObservableProperty] private string _quantityText;
    /// <summary>
    /// Raises a change notice for UnitPriceDisplay too, so the formatted price refreshes whenever
    /// the raw price text is edited.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UnitPriceDisplay))] private string _unitPriceText;
    [ObservableProperty] private bool _isLast;
    [ObservableProperty] private string _amountText = string.Empty;

    public SaleLineViewModel(long itemId, string name, string quantityText, string unitPriceText, bool canEditPrice, Action<SaleLineViewModel> remove)
    {
        ItemId = itemId;
        Name = name;
        _quantityText = quantityText;
        _unitPriceText = unitPriceText;
        CanEditPrice = canEditPrice;
        _remove = remove;
        // The owner's callback receives this instance, so the owner can find the line to drop from
        // its own collection.
        RemoveCommand = new RelayCommand(() => _remove(this));
        IncrementCommand = new RelayCommand(() => Step(1));
        DecrementCommand = new RelayCommand(() => Step(-1));
    }

    public long ItemId { get; }
    public string Name { get; }
    public bool CanEditPrice { get; }
    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand IncrementCommand { get; }
    public IRelayCommand DecrementCommand { get; }
    public string UnitPriceDisplay => SaleViewModel.FormatOrRaw(UnitPriceText);
    public string PartText => SaleViewModel.SplitPartAndDevice(Name).Part;
    public string DeviceText => SaleViewModel.SplitPartAndDevice(Name).Device;

    private void Step(long delta)
    {
        // NumberStyles.None rejects signs, decimals and spaces, so such text counts as 1. The
        // result is clamped to at least 1: decrementing "1" gives 0, stored as "1", and
        // incrementing "abc" gives "2".
        if (!long.TryParse(QuantityText, NumberStyles.None, CultureInfo.InvariantCulture, out var current)) current = 1;
        var next = current + delta;
        QuantityText = (next < 1 ? 1 : next).ToString(CultureInfo.InvariantCulture);
    }
}

public sealed record CustomerRow(long Id, string Name, string Phone, bool IsWholesale, string BalanceText, bool IsFirst);
public sealed record SaleSearchRow(long ItemId, string Name, string PriceText, string StockText, bool IsLow, bool IsFirst);

public sealed class ReceiptViewModel
{
    public ReceiptViewModel(Invoice invoice, IReadOnlyDictionary<long, string>? itemNames = null, string shopName = "")
    {
        Id = invoice.Id;
        Number = invoice.Number;
        ShopName = shopName ?? string.Empty;
        // Shown in Khartoum's offset with an invariant pattern, so the printed date does not
        // depend on the machine's culture.
        DateText = invoice.CreatedAtUtc.ToOffset(BusinessCalendar.KhartoumOffset).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        var lines = new List<ReceiptLine>(invoice.Lines.Count);
        foreach (var line in invoice.Lines)
        {
            // Without a name map, or for an unlisted item, the line prints with an empty name
            // rather than failing.
            string name = itemNames is not null && itemNames.TryGetValue(line.ItemId, out var itemName) ? itemName : string.Empty;
            lines.Add(new ReceiptLine(name, line.Quantity.ToString(CultureInfo.InvariantCulture), Money.FormatPounds(line.UnitPrice), Money.FormatPounds(line.Amount)));
        }
        Lines = lines;
        SubtotalText = Money.FormatPounds(invoice.Subtotal);
        DiscountText = Money.FormatPounds(invoice.Discount);
        TotalText = Money.FormatPounds(invoice.TotalAmount);
        IsVoided = invoice.IsVoided;
    }

    public long Id { get; }
    public long Number { get; }
    public string ShopName { get; }
    public string DateText { get; }
    public IReadOnlyList<ReceiptLine> Lines { get; }
    public string SubtotalText { get; }
    public string DiscountText { get; }
    public string TotalText { get; }
    public bool IsVoided { get; }
}
