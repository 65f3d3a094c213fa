using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// The sale screen.
///
/// <para>
/// The cashier builds a basket by reading barcodes or picking hits from a
/// search box, prices a multi-line invoice with a header discount, and books
/// it. Adding the same piece again raises its quantity instead of adding a
/// second row.
/// </para>
///
/// <para>
/// All arithmetic lives in <see cref="SaleQuote"/>, which is integer-only.
/// This class only converts between the text the cashier types and
/// <c>long</c> piastres, then delegates.
/// </para>
/// </summary>
public sealed partial class SaleViewModel : ObservableObject, ISaleActivity
{
    private readonly ISalesService _sales;
    private readonly ICustomerService? _customers;
    private readonly ICatalogService _catalog;

    private readonly IPrintingService _printing;

    private readonly IStoreSettingsService? _settings;

    /// <summary>One invoice line per distinct piece, keyed by item for <c>+1</c>.</summary>
    private readonly Dictionary<long, SaleLineViewModel> _byItem = [];

    /// <summary>
    /// The <em>proforma</em> invoice total, in piastres; <see langword="null"/>
    /// while the last computation was rejected.
    /// </summary>
    private SaleQuote? _quote;

    private bool _canComplete;

    private long _customerBalance;

    /// <summary>The catalogue search for the box's latest text.</summary>
    private Task _search = Task.CompletedTask;

    [ObservableProperty]
    public partial string InvoiceNumberText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? SearchText { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<CatalogItem> SearchResults { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<SaleLineViewModel> Lines { get; set; } = [];

    public SaleViewModel(ISalesService sales, ICatalogService catalog, IPrintingService? printing = null, IStoreSettingsService? settings = null, CurrentUser? currentUser = null, ICustomerService? customers = null)
    {
        _customers = customers;

        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(catalog);

        _sales = sales;
        _catalog = catalog;
        _printing = printing ?? new UnavailablePrintingService();
        _settings = settings;

        // Without a user, id 0 with the cashier role is used, so permissions follow
        // UserRole.Seller.
        CurrentUser = currentUser ?? new CurrentUser(0, string.Empty, string.Empty, UserRole.Seller);

        // The can-execute check reads a plain field, so every change to _canComplete must be
        // followed by NotifyCanExecuteChanged, as RecomputeQuote does on each path.
        CompleteSaleCommand = new AsyncRelayCommand(CompleteSaleAsync, () => _canComplete);
        PrintCommand = new AsyncRelayCommand(PrintAsync, () => LastReceipt is not null);

        // Load the printer list eagerly so a cashier who reaches for
        // "طباعة" is not first asked to wait while the printers are listed.
        _ = LoadPrintersAsync();

        // Fire and forget; LoadNextNumberAsync catches its own failures.
        _ = LoadNextNumberAsync();
    }

    /// <summary>
    /// Shows the number the next booked invoice will carry, so the form and
    /// the sale itself agree on what is being issued.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Skipped when the service cannot answer, since an empty label is better
    /// than an error on a screen that otherwise works.
    /// </para>
    /// <para>
    /// Advisory on purpose: two registers may read the same number, so the
    /// figure printed on the receipt is the one to trust.
    /// </para>
    /// </remarks>
    private async Task LoadNextNumberAsync()
    {
        try
        {
            var next = await _sales.PeekNextNumberAsync();
            // A null from the service leaves the label blank instead of showing "#".
            InvoiceNumberText = next is long n
                ? "#" + n.ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }
        catch (Exception)
        {
            // Cosmetic only; the receipt still carries the real numbers.
            InvoiceNumberText = string.Empty;
        }
    }

    /// <summary>The payment method the picker is on, in domain terms.</summary>
    private PaymentMethod SelectedMethod => PaymentMethod switch
    {
        "bank" => Brimelor.Core.PaymentMethod.Bank,
        "credit" => Brimelor.Core.PaymentMethod.Credit,
        _ => Brimelor.Core.PaymentMethod.Cash,
    };

    /// <summary>
    /// Whether the cashier may type a price other than the list one here.
    /// </summary>
    public bool CanEditPrice => CurrentUser.Allows(Permission.OverridePrice);

    /// <summary>Whether the discount row should be offered to this user.</summary>
    public bool CanDiscount => CurrentUser.Allows(Permission.SellWithDiscount);

    /// <summary>The booking command, exposed for tests to await.</summary>
    public IAsyncRelayCommand CompleteSaleCommand { get; }

    public IAsyncRelayCommand PrintCommand { get; }

    public bool HasOpenSale => Lines.Count > 0;

    /// <summary>Raised once the basket has been emptied.</summary>
    public event EventHandler? SaleClosed;

    public bool HasSearchResults => SearchResults.Count > 0;

    // --- customer (الزبون) --------------------------------------------------

    /// <summary>The name of the customer the next sale credits, or the cash-customer label.</summary>
    public string CustomerName => SelectedCustomer?.Name ?? "زبون نقدي";

    /// <summary>The customer id to send with the sale, or <c>null</c>.</summary>
    public long? CustomerId => SelectedCustomer?.Id;

    public bool HasCustomer => SelectedCustomer is not null;

    /// <summary>
    /// False when no customer is picked.
    /// </summary>
    public bool IsWholesaleCustomer => SelectedCustomer?.IsWholesaleApproved ?? false;

    /// <summary>
    /// The search box does double duty: stock while a sale is being built,
    /// customers while one is being picked; the hint says which.
    /// </summary>
    public string SearchWatermarkText => IsCustomerMode
        ? "ابحث عن الزبون بالاسم أو الهاتف"
        : "ابحث بالاسم أو امسح الباركود";

    public bool HasCustomerResults => IsCustomerMode && (CustomerRows.Count > 0 || CanAddCustomer);

    public bool CanAddCustomer =>
        IsCustomerMode
        && _customers is not null
        && !string.IsNullOrWhiteSpace(SearchText)
        && CustomerRows.All(r => r.Name != SearchText!.Trim());

    public string NewCustomerText => string.Format(CultureInfo.InvariantCulture, "＋ زبون جديد باسم «{0}»", (SearchText ?? string.Empty).Trim());

    private void NotifyCustomerResults()
    {
        OnPropertyChanged(nameof(HasCustomerResults));
        OnPropertyChanged(nameof(CanAddCustomer));
        OnPropertyChanged(nameof(NewCustomerText));
    }

    [RelayCommand]
    private void ToggleCustomerMode()
    {
        // The two panels share one place under the box; only one is open.
        IsSettleMode = false;
        IsCustomerMode = !IsCustomerMode;
    }

    private async Task SearchCustomersAsync(string? text)
    {
        // Raised before the await so the add-customer offer follows the new text at once, even
        // while the rows are still those of the previous search.
        NotifyCustomerResults();
        if (_customers is null)
        {
            return;
        }

        try
        {
            var found = await _customers.SearchAsync(text);

            // The balance is read per hit too — one figure above the basket
            // tells the cashier what the person they are about to pick owes.
            var rows = new List<CustomerRow>(found.Count);
            // At most six hits are shown. Each one costs a separate balance request, made one
            // after another.
            for (var i = 0; i < found.Count && i < 6; i++)
            {
                var c = found[i];
                var balance = await _customers.CreditBalanceAsync(c.Id);

                rows.Add(new CustomerRow(
                    c.Id,
                    c.Name,
                    c.Phone ?? string.Empty,
                    c.IsWholesaleApproved,
                    Money.FormatPounds(balance),
                    i == 0));
            }

            CustomerRows = rows;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    /// <summary>Picks a customer by id; also what the row's tap calls and tests drive directly.</summary>
    public async Task SelectCustomerAsync(long customerId)
    {
        if (_customers is null)
        {
            return;
        }

        try
        {
            var found = await _customers.FindAsync(customerId);
            if (found is null)
            {
                // Archived since the search ran.
                Error = "غير موجود";
                return;
            }

            SelectedCustomer = found;
            _customerBalance = await _customers.CreditBalanceAsync(found.Id);
            CustomerBalanceText = Money.FormatPounds(_customerBalance);

            // Leaving customer mode also clears the search box and both result lists through
            // OnIsCustomerModeChanged.
            IsCustomerMode = false;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    [RelayCommand]
    private async Task AddNewCustomerAsync()
    {
        if (_customers is null || string.IsNullOrWhiteSpace(SearchText))
        {
            return;
        }

        try
        {
            // Only the name here.
            var created = await _customers.AddAsync(new CustomerRequest(SearchText, null));
            // Going through SelectCustomerAsync reads the new customer's balance and closes the
            // panel, just like picking an existing one.
            await SelectCustomerAsync(created.Id);
        }
        catch (ArgumentException)
        {
            Error = "قيمة غير مقبولة؛ راجع الخانات";
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    // --- payment money (تسويات الحساب) --------------------------------------

    /// <summary>Whether the settlement is being paid in cash.</summary>
    public bool IsSettleCash => SettleMethod == "cash";

    public bool IsSettleBank => SettleMethod == "bank";

    public string SettleAmountDisplay => FormatOrRaw(SettleAmountText);

    /// <summary>
    /// What the account would owe after this payment, shown before it is taken.
    /// </summary>
    public string BalanceAfterText
    {
        get
        {
            try
            {
                // A blank amount counts as zero, so the preview shows the current balance.
                // Unreadable text falls back to the current balance below.
                var paid = string.IsNullOrWhiteSpace(SettleAmountText) ? 0L : Money.ParsePounds(SettleAmountText.Trim());
                return Money.FormatPounds(CustomerCredit.After(_customerBalance, paid));
            }
            catch (Exception)
            {
                return Money.FormatPounds(_customerBalance);
            }
        }
    }

    [RelayCommand]
    private void ToggleSettle()
    {
        // Paying off an account needs an account.
        if (!HasCustomer)
        {
            return;
        }

        IsCustomerMode = false;
        IsSettleMode = !IsSettleMode;
        // The fields are reset on opening and closing alike, so each payment starts blank and in
        // cash.
        SettleAmountText = null;
        SettleTransactionText = null;
        SettleNoteText = null;
        SettleMethod = "cash";
    }

    [RelayCommand]
    private void SelectSettleMethod(string? method) => SettleMethod = method == "bank" ? "bank" : "cash";

    [RelayCommand]
    private async Task RecordPaymentAsync()
    {
        if (_customers is null || SelectedCustomer is null)
        {
            return;
        }

        try
        {
            if (string.IsNullOrWhiteSpace(SettleAmountText))
            {
                Error = "أدخل المبلغ المسدَّد";
                return;
            }

            // An unreadable amount throws and is reported by the outer catch.
            var amount = Money.ParsePounds(SettleAmountText.Trim());

            BankTransfer? transfer = null;
            if (IsSettleBank)
            {
                // A bank payment always carries the transfer's reference.
                if (string.IsNullOrWhiteSpace(SettleTransactionText))
                {
                    Error = "أدخل رقم العملية قبل إتمام البيع";
                    return;
                }

                try
                {
                    transfer = new BankTransfer(SettleTransactionText, null);
                }
                catch (ArgumentException)
                {
                    Error = "رقم العملية من 4 إلى 64 خانة: أرقام وحروف وشَرطة فقط";
                    return;
                }
            }

            await _customers.RecordPaymentAsync(new CustomerPaymentRequest(
                SelectedCustomer.Id,
                amount,
                IsSettleBank ? Brimelor.Core.PaymentMethod.Bank : Brimelor.Core.PaymentMethod.Cash,
                transfer,
                SettleNoteText));

            // The balance is read back from the service after the payment rather than worked out
            // here.
            _customerBalance = await _customers.CreditBalanceAsync(SelectedCustomer.Id);
            CustomerBalanceText = Money.FormatPounds(_customerBalance);

            IsSettleMode = false;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    [RelayCommand]
    private void ClearCustomer()
    {
        IsSettleMode = false;
        // The balance is reset with the customer so a later payment preview starts from zero, not
        // the previous account.
        _customerBalance = 0;
        SelectedCustomer = null;
        CustomerBalanceText = string.Empty;
        IsCustomerMode = false;
    }

    // --- payment (طريقة الدفع) ---------------------------------------------

    /// <summary>Whether the sale is paid in cash.</summary>
    public bool IsCash => PaymentMethod == "cash";

    public bool IsBank => PaymentMethod == "bank";

    public bool IsCredit => PaymentMethod == "credit";

    [RelayCommand]
    private void SelectPayment(string? method) => PaymentMethod = method ?? "cash";

    public string TransferredDisplayText => FormatOrRaw(TransferredAmountText);

    /// <summary>
    /// The transfer fields as typed, or <c>null</c> when one is unacceptable.
    ///
    /// <para>
    /// The shape is checked here rather than left to the server so a bank
    /// sale fails while the cashier is still looking at the fields, with the
    /// basket and the customer's name intact to fix the entry against.
    /// </para>
    /// </summary>
    private BankTransfer? ReadBankTransfer()
    {
        if (string.IsNullOrWhiteSpace(TransactionNumberText))
        {
            Error = "أدخل رقم العملية قبل إتمام البيع";
            return null;
        }

        // A parse failure here is not caught in this method; it propagates to the caller instead
        // of setting Error.
        long? transferred = string.IsNullOrWhiteSpace(TransferredAmountText)
            ? null
            : Money.ParsePounds(TransferredAmountText.Trim());

        try
        {
            return new BankTransfer(TransactionNumberText, transferred);
        }
        catch (ArgumentOutOfRangeException)
        {
            Error = "قيمة غير مقبولة؛ راجع الخانات";
            return null;
        }
        catch (ArgumentException)
        {
            Error = "رقم العملية من 4 إلى 64 خانة: أرقام وحروف وشَرطة فقط";
            return null;
        }
    }

    // --- search box ownership (صندوق البحث) ---------------------------------

    /// <summary>
    /// Adds or picks whatever the search box matches, then leaves the box ready.
    ///
    /// <para>
    /// A leading count (<c>20*</c>) in the box sets the quantity of the piece
    /// that is added.
    /// </para>
    /// </summary>
    public async Task AddFromSearchAsync()
    {
        if (IsCustomerMode)
        {
            // Screening for a customer: the first hit (the best-ranked one)
            // is picked, or a new customer is added under the typed name.
            if (CustomerRows.Count > 0)
            {
                // The first row is the one marked as recommended in the list.
                await SelectCustomerAsync(CustomerRows[0].Id);
            }
            else if (CanAddCustomer)
            {
                await AddNewCustomerAsync();
            }

            return;
        }

        var (quantity, text) = ParseSmartSearch(SearchText);
        if (text.Length == 0)
        {
            return;
        }

        try
        {
            // The count has already been stripped, so only the text after the separator is looked
            // up.
            var exact = await _catalog.FindByBarcodeAsync(text);

            // A name typed into the box is no barcode; the first live row of
            // the list is then the piece meant.
            if (exact is null || exact.IsArchived)
            {
                // The list is read once the search for the current text has finished.
                await _search;
                exact = SearchResults.FirstOrDefault(r => !r.IsArchived);
            }

            if (exact is null)
            {
                Error = "غير موجود";
                return;
            }

            AddItem(exact, quantity);
            // Clearing the box also runs OnSearchTextChanged, which resets PendingQuantity to 1
            // for the next add.
            SearchText = string.Empty;
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    public string ReceivedDisplayText => FormatOrRaw(ReceivedText);

    public string DiscountDisplayText =>
        !string.IsNullOrEmpty(DiscountAmountText) ? DiscountAmountText : FormatOrRaw(DiscountText);

    /// <summary>Renders parseable money with pound grouping; echoes anything else.</summary>
    public static string FormatOrRaw(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        try
        {
            // Unparseable input is echoed back so the cashier still sees what was typed.
            return Money.FormatPounds(Money.ParsePounds(text));
        }
        catch (Exception)
        {
            return text;
        }
    }

    // A delegation rather than a second copy of the rule, kept on the type so
    // the existing tests still read straight through.
    public static (string Part, string Device) SplitPartAndDevice(string name) => CatalogNames.SplitPartAndDevice(name);

    /// <summary>
    /// Splits a leading count (<c>20*</c> or <c>20×</c>) off the search text;
    /// without one the quantity is 1.
    /// </summary>
    public static (long Quantity, string Text) ParseSmartSearch(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        var separator = trimmed.IndexOfAny(['*', '×']);
        // The count must come before the separator and be a positive whole number. "20*abc" gives
        // (20, "abc"), while "*abc", "0*abc" and "x*abc" are kept whole with quantity 1, as is a
        // count too large for a long.
        if (separator > 0
            && long.TryParse(trimmed.AsSpan(0, separator).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)
            && quantity > 0)
        {
            return (quantity, trimmed.Substring(separator + 1).Trim());
        }

        return (1, trimmed);
    }

    private async Task SearchAsync(string? text)
    {
        try
        {
            var tokens = (text ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // A single word is searched as typed.
            if (tokens.Length <= 1)
            {
                // A single word is sent untrimmed, exactly as typed.
                SearchResults = await _catalog.SearchAsync(text ?? string.Empty, false);
                return;
            }

            // The catalogue ranks the whole text as one needle, so a
            // multi-word query is anchored on its longest word and the other
            // words filter the hits.
            var anchor = tokens.OrderByDescending(t => t.Length).First();

            var rows = await _catalog.SearchAsync(anchor, false);
            if (rows.Count == 0)
            {
                // Names stored in upper case can miss a lower-case anchor.
                rows = await _catalog.SearchAsync(anchor.ToUpperInvariant(), false);
            }

            // All tokens AND'ed. Contains, not equality: a prefix is what a
            // cashier half way through a name has.
            SearchResults = rows
                .Where(i => tokens.All(t => i.Name.Contains(t, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    /// <summary>Reads the printers so the cashier can choose one; a miss is not an error.</summary>
    private async Task LoadPrintersAsync()
    {
        try
        {
            Printers = await _printing.ListPrintersAsync();
            // The first listed printer is the default; an empty list leaves none selected.
            SelectedPrinter = Printers.FirstOrDefault();
        }
        catch (Exception)
        {
            Printers = [];
            SelectedPrinter = null;
        }
    }

    /// <summary>Adds by exact barcode, as <c>+1</c> on a line already in the basket.</summary>
    public async Task AddByBarcodeAsync(string barcode)
    {
        try
        {
            var item = await _catalog.FindByBarcodeAsync(barcode);
            if (item is null || item.IsArchived)
            {
                Error = "غير موجود";
                return;
            }

            AddItem(item, PendingQuantity);
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    /// <summary>Adds a piece picked from the search results.</summary>
    public async Task AddItemAsync(long itemId)
    {
        try
        {
            var item = await _catalog.FindAsync(itemId);
            if (item is null || item.IsArchived)
            {
                Error = "غير موجود";
                return;
            }

            AddItem(item, PendingQuantity);
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
    }

    private void AddItem(CatalogItem item, long quantity = 1)
    {
        // Only the line most recently added or raised carries IsLast.
        foreach (var other in Lines)
        {
            other.IsLast = false;
        }

        if (_byItem.TryGetValue(item.ItemId, out var existing))
        {
            // Same piece again: one line, larger quantity.
            existing.QuantityText = AddQuantity(existing.QuantityText, quantity);
            existing.IsLast = true;
            return;
        }

        var line = new SaleLineViewModel(
            item.ItemId,
            item.Name,
            quantity.ToString(CultureInfo.InvariantCulture),
            PlainPounds(item.SalePrice),
            CanEditPrice,
            RemoveLine);

        line.IsLast = true;
        _byItem.Add(item.ItemId, line);
        Lines.Add(line);
        // Subscribed once per row; the recompute below covers the new row itself.
        line.PropertyChanged += OnLinePropertyChanged;

        RecomputeQuote();
    }

    private void RemoveLine(SaleLineViewModel line)
    {
        // Unsubscribed first so the removed row can no longer trigger a recompute.
        line.PropertyChanged -= OnLinePropertyChanged;
        _byItem.Remove(line.ItemId);
        Lines.Remove(line);
        RecomputeQuote();
        // Raised only when removing a row empties the basket.
        if (Lines.Count == 0)
        {
            SaleClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SaleLineViewModel.QuantityText) or nameof(SaleLineViewModel.UnitPriceText))
        {
            RecomputeQuote();
        }
    }

    /// <summary>
    /// Recomputes the proforma figures, in integer piastres throughout.
    ///
    /// <para>
    /// On a rejected line (such as a zero quantity) the totals are cleared and
    /// <see cref="_canComplete"/> is dropped, so an invalid basket cannot be
    /// booked.
    /// </para>
    /// </summary>
    private void RecomputeQuote()
    {
        if (Lines.Count == 0)
        {
            // An empty basket still gets a non-null quote, but _canComplete stays false, so an
            // empty sale can never be booked.
            _quote = SaleQuote.Compute(Array.Empty<SaleLineRequest>(), 0);
            _canComplete = false;
            Error = null;
            SubtotalText = string.Empty;
            DiscountAmountText = string.Empty;
            TotalText = string.Empty;
            ChangeText = null;
            ItemCountText = "0";
            PieceCountText = "0";
            CompleteSaleCommand.NotifyCanExecuteChanged();
            return;
        }

        try
        {
            var requests = new List<SaleLineRequest>(Lines.Count);

            // Whole pieces only; anything else is a rejection.
            var exact = NumberStyles.None;
            var culture = CultureInfo.InvariantCulture;
            foreach (var vm in Lines)
            {
                // NumberStyles.None admits digits only, so "1.5", "-2", "1,000" and an empty field
                // all parse to nothing and fall to 0. That is rejected below, which clears the
                // totals and blocks booking.
                var quantity = long.TryParse(vm.QuantityText, exact, culture, out var q) ? q : 0;
                if (quantity <= 0)
                {
                    throw new FormatException();
                }

                requests.Add(new SaleLineRequest(vm.ItemId, quantity, Money.ParsePounds(vm.UnitPriceText)));
            }

            // Without the discount permission, any typed discount is ignored and the quote is
            // priced at zero discount.
            var discount = CanDiscount ? ParseMoney(DiscountText) : 0L;

            // The banner and the basket must agree by construction: both
            // derive from the lines that will be sent, never a second tally.
            ItemCountText = requests.Count.ToString(CultureInfo.InvariantCulture);
            // Enumerable.Sum over long is checked, so an overflowing piece count throws and is
            // caught below like any rejected line. For lines of 3 and 2 pieces this gives
            // ItemCountText "2" and PieceCountText "5".
            PieceCountText = requests.Sum(r => r.Quantity).ToString(CultureInfo.InvariantCulture);

            _quote = SaleQuote.Compute(requests, discount);
            _canComplete = true;
            Error = null;

            SubtotalText = Money.FormatPounds(_quote.Subtotal);
            DiscountAmountText = Money.FormatPounds(_quote.Discount);
            TotalText = Money.FormatPounds(_quote.TotalAmount);

            // Mirror the per-line amounts back into the basket rows.
            for (var i = 0; i < Lines.Count; i++)
            {
                // Pairs rows by index. This relies on the quote keeping its lines in request
                // order; the requests were added in the order of Lines.
                Lines[i].AmountText = Money.FormatPounds(_quote.Lines[i].Amount);
            }

            UpdateChange();

            CompleteSaleCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            // With no quote, UpdateChange shows no change until the basket computes again.
            _quote = null;
            _canComplete = false;
            Error = ErrorMessages.For(ex);

            SubtotalText = string.Empty;
            DiscountAmountText = string.Empty;
            TotalText = string.Empty;
            ChangeText = null;

            CompleteSaleCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Updates the change due, tolerating the transient not-yet-enough state mid-typing.</summary>
    private void UpdateChange()
    {
        if (_quote is null || string.IsNullOrWhiteSpace(ReceivedText))
        {
            ChangeText = null;
            return;
        }

        try
        {
            var received = Money.ParsePounds(ReceivedText);
            Error = null;
            // Underpayment shows no change and no error, since the amount may still be being
            // typed.
            ChangeText = received < _quote.TotalAmount
                ? null
                : Money.FormatPounds(_quote.ChangeDue(received));
        }
        catch (Exception ex)
        {
            ChangeText = null;
            Error = ErrorMessages.For(ex);
        }
    }

    private async Task<string> ReadShopNameAsync()
    {
        if (_settings is null)
        {
            return string.Empty;
        }

        try
        {
            var settings = await _settings.GetAsync();
            return settings?.ShopName ?? string.Empty;
        }
        catch (Exception)
        {
            // Receipt chrome is cosmetic; a missing name must not block printing.
            return string.Empty;
        }
    }

    /// <summary>
    /// Books the basket as priced on screen, shows its receipt and starts a fresh basket.
    /// </summary>
    private async Task CompleteSaleAsync()
    {
        if (!_canComplete || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The same lines RecomputeQuote priced, so the booked invoice is the quote shown.
            var requests = Lines.Select(vm => new SaleLineRequest(
                vm.ItemId,
                long.Parse(vm.QuantityText, NumberStyles.None, CultureInfo.InvariantCulture),
                Money.ParsePounds(vm.UnitPriceText))).ToList();
            var discount = CanDiscount ? ParseMoney(DiscountText) : 0L;

            SalePayment payment;
            switch (SelectedMethod)
            {
                case Brimelor.Core.PaymentMethod.Bank:
                    var transfer = ReadBankTransfer();
                    if (transfer is null)
                    {
                        return;
                    }

                    payment = new SalePayment(Brimelor.Core.PaymentMethod.Bank, transfer);
                    break;
                case Brimelor.Core.PaymentMethod.Credit:
                    if (CustomerId is not long customerId)
                    {
                        Error = Strings.CreditNeedsCustomer;
                        return;
                    }

                    payment = new SalePayment(Brimelor.Core.PaymentMethod.Credit, customerId: customerId);
                    break;
                default:
                    // A received amount short of the total is refused; an empty box means the exact amount.
                    if (!string.IsNullOrWhiteSpace(ReceivedText))
                    {
                        _quote!.ChangeDue(Money.ParsePounds(ReceivedText));
                    }

                    payment = SalePayment.Cash;
                    break;
            }

            var invoice = await _sales.PostAsync(requests, discount, payment);
            var names = Lines.ToDictionary(vm => vm.ItemId, vm => vm.Name);
            LastReceipt = new ReceiptViewModel(invoice, names, await ReadShopNameAsync());

            foreach (var line in Lines)
            {
                line.PropertyChanged -= OnLinePropertyChanged;
            }

            _byItem.Clear();
            Lines.Clear();
            DiscountText = null;
            ReceivedText = null;
            TransactionNumberText = null;
            TransferredAmountText = null;
            PaymentMethod = "cash";
            RecomputeQuote();

            if (_customers is not null && SelectedCustomer is not null)
            {
                _customerBalance = await _customers.CreditBalanceAsync(SelectedCustomer.Id);
                CustomerBalanceText = Money.FormatPounds(_customerBalance);
            }

            Error = null;
            SaleClosed?.Invoke(this, EventArgs.Empty);
            await LoadNextNumberAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task PrintAsync()
    {
        if (LastReceipt is null)
        {
            return;
        }

        // A printer without a name is treated as no printer.
        var printer = SelectedPrinter?.Name ?? string.Empty;
        if (printer.Length == 0)
        {
            Error = "الطابعة غير متاحة. تأكد أنها مشغّلة ومتصلة.";
            return;
        }

        try
        {
            await _printing.PrintReceiptAsync(LastReceipt.Id, printer);
            Error = null;
        }
        catch (IOException)
        {
            Error = "الطابعة غير متاحة. تأكد أنها مشغّلة ومتصلة.";
        }
        catch (Exception)
        {
            Error = "الطابعة غير متاحة. تأكد أنها مشغّلة ومتصلة.";
        }
    }

    /// <summary>
    /// A blank discount is zero; text that cannot be read throws and is reported by RecomputeQuote.
    /// </summary>
    private static long ParseMoney(string? text) =>
        string.IsNullOrWhiteSpace(text) ? 0L : Money.ParsePounds(text);

    /// <summary>
    /// Renders integer piastres as the unit-price field's initial text, in
    /// pounds: decimal text so the cashier can see and adjust it, no grouping
    /// so the money parser reads it back unambiguously.
    /// </summary>
    private static string PlainPounds(long piastres) =>
        Money.FormatPounds(piastres).Replace(",", string.Empty);

    /// <summary>
    /// Adds whole pieces to a quantity field's decimal text. The text is
    /// expected to be unsigned whole digits (a <c>long</c>); adding a
    /// positive count keeps that invariant.
    /// </summary>
    private static string AddQuantity(string quantityText, long add) =>
        (long.Parse(quantityText, NumberStyles.None, CultureInfo.InvariantCulture) + add)
        .ToString(CultureInfo.InvariantCulture);

    // -------------------------------------------------------------------
    // Observables
    // -------------------------------------------------------------------

    partial void OnSearchTextChanged(string? value)
    {
        if (IsCustomerMode)
        {
            _ = SearchCustomersAsync(value ?? string.Empty);
            return;
        }

        var (quantity, text) = ParseSmartSearch(value);
        // A count typed ahead of the text sticks until the box changes, so a scan or a tapped hit
        // after "20*" adds 20.
        PendingQuantity = quantity;
        _search = SearchAsync(text);
    }

    partial void OnSearchResultsChanged(IReadOnlyList<CatalogItem> value)
    {
        // Archived pieces are dropped before the cut at six. Stock of 2 or fewer is flagged, and
        // the first row is marked.
        SearchRows = value.Where(i => !i.IsArchived).Take(6).Select((i, n) => new SaleSearchRow(
            i.ItemId,
            i.Name,
            Money.FormatPounds(i.SalePrice),
            i.Quantity.ToString(CultureInfo.InvariantCulture),
            i.Quantity <= 2,
            n == 0)).ToArray();

        OnPropertyChanged(nameof(HasSearchResults));
    }

    partial void OnDiscountTextChanged(string? value)
    {
        // The discount feeds the quote, so the totals and change are recomputed.
        RecomputeQuote();
        OnPropertyChanged(nameof(DiscountDisplayText));
    }

    partial void OnReceivedTextChanged(string? value)
    {
        OnPropertyChanged(nameof(ReceivedDisplayText));
        // The received amount affects only the change, not the quote.
        UpdateChange();
    }

    partial void OnDiscountAmountTextChanged(string? value)
    {
        OnPropertyChanged(nameof(DiscountDisplayText));
    }

    partial void OnLastReceiptChanged(ReceiptViewModel? value)
    {
        PrintCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsCustomerModeChanged(bool value)
    {
        // SearchText may already be empty, in which case its change handler does not fire. The
        // explicit customer search below then makes sure the list is filled.
        SearchText = string.Empty;
        SearchResults = [];
        CustomerRows = [];
        if (value)
        {
            // Blank lists the customers straight away, before anything is typed.
            _ = SearchCustomersAsync(string.Empty);
        }

        NotifyCustomerResults();
    }

    partial void OnCustomerRowsChanged(IReadOnlyList<CustomerRow> value) => NotifyCustomerResults();

    // -------------------------------------------------------------------
    // Totals, payment and customer state
    // -------------------------------------------------------------------

    [ObservableProperty]
    public partial string SubtotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? DiscountText { get; set; }

    [ObservableProperty]
    public partial string DiscountAmountText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string TotalText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? ReceivedText { get; set; }

    [ObservableProperty]
    public partial string? ChangeText { get; set; }

    [ObservableProperty]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial ReceiptViewModel? LastReceipt { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDiscount))]
    [NotifyPropertyChangedFor(nameof(CanEditPrice))]
    public partial CurrentUser CurrentUser { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<PrinterInfo> Printers { get; set; } = [];

    [ObservableProperty]
    public partial PrinterInfo? SelectedPrinter { get; set; }

    /// <summary>The quantity the next piece added from the search box or scanner carries.</summary>
    ///
    /// <remarks>
    /// Read from a count typed ahead of the search text (<c>20*</c>); 1
    /// without one.
    /// </remarks>
    [ObservableProperty]
    public partial long PendingQuantity { get; set; } = 1;

    [ObservableProperty]
    public partial string ItemCountText { get; set; } = "0";

    [ObservableProperty]
    public partial string PieceCountText { get; set; } = "0";

    /// <summary>
    /// The customer the sale will be charged to; <c>null</c> is a cash sale.
    ///
    /// <para>
    /// Chosen here rather than on its own screen, because a customer is
    /// picked at the moment they take their stock.
    /// </para>
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CustomerName))]
    [NotifyPropertyChangedFor(nameof(CustomerId))]
    [NotifyPropertyChangedFor(nameof(IsWholesaleCustomer))]
    [NotifyPropertyChangedFor(nameof(HasCustomer))]
    public partial Customer? SelectedCustomer { get; set; }

    /// <summary>
    /// What the chosen customer owes, shown under the badge.
    ///
    /// <para>
    /// Set at pick time and after a recorded payment rather than followed
    /// live.
    /// </para>
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BalanceAfterText))]
    public partial string CustomerBalanceText { get; set; } = string.Empty;

    /// <summary>
    /// Whether the choice panel beside the search box is screening for a
    /// customer rather than for a stocked piece.
    /// </summary>
    ///
    /// <remarks>
    /// A panel, not a modal: the cashier stays on the one screen.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchWatermarkText))]
    public partial bool IsCustomerMode { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<CustomerRow> CustomerRows { get; set; } = [];

    /// <summary>Whether the panel takes a customer's money rather than screening for one.</summary>
    [ObservableProperty]
    public partial bool IsSettleMode { get; set; }

    /// <summary>The amount paid, as typed; <c>null</c> until something is entered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SettleAmountDisplay))]
    [NotifyPropertyChangedFor(nameof(BalanceAfterText))]
    public partial string? SettleAmountText { get; set; }

    /// <summary><c>"cash"</c> or <c>"bank"</c>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettleCash))]
    [NotifyPropertyChangedFor(nameof(IsSettleBank))]
    public partial string SettleMethod { get; set; } = "cash";

    [ObservableProperty]
    public partial string? SettleTransactionText { get; set; }

    [ObservableProperty]
    public partial string? SettleNoteText { get; set; }

    /// <summary>
    /// The way this sale is being paid: <c>"cash"</c>, <c>"bank"</c> or
    /// <c>"credit"</c>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    [NotifyPropertyChangedFor(nameof(IsBank))]
    [NotifyPropertyChangedFor(nameof(IsCredit))]
    public partial string PaymentMethod { get; set; } = "cash";

    /// <summary>
    /// The transfer's reference number, as read off the customer's print.
    /// </summary>
    [ObservableProperty]
    public partial string? TransactionNumberText { get; set; }

    /// <summary>
    /// What was transferred when it was not exactly the amount due — blank
    /// when it was, which is the common case.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferredDisplayText))]
    public partial string? TransferredAmountText { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<SaleSearchRow> SearchRows { get; set; } = [];

    /// <summary>Stands in when no printing service is given: no printers, and printing fails.</summary>
    private sealed class UnavailablePrintingService : IPrintingService
    {
        public Task<IReadOnlyList<PrinterInfo>> ListPrintersAsync() =>
            Task.FromResult<IReadOnlyList<PrinterInfo>>(Array.Empty<PrinterInfo>());

        public Task PrintReceiptAsync(long invoiceId, string printerName) =>
            throw new IOException("The printer is not available.");
    }
}
