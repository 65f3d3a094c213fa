/*
 * Looks up an invoice by the number typed in, builds a receipt card for it, and lets a permitted
 * user void it after a confirmation step. FindAsync parses the text and fetches the invoice
 * through the sales service. It then hands the invoice to BuildReceiptAsync, which resolves item
 * names from the catalog and the shop name from settings. Receipt is the shared state: setting it
 * refreshes CanVoid and the void commands, and VoidAsync replaces it with a re-fetched copy once
 * the void completes. RequestVoidCommand only shows the confirmation, while VoidCommand does the
 * work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Brimelor.Client;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// مركز الفواتير: البحث برقم الفاتورة وعرضها وإلغاؤها.
/// </summary>
public sealed partial class InvoiceLookupViewModel : ObservableObject
{
    private readonly ISalesService _sales;
    private readonly ICatalogService _catalog;
    private readonly IStoreSettingsService? _settings;

    public InvoiceLookupViewModel(
        ISalesService sales,
        ICatalogService catalog,
        IStoreSettingsService? settings = null,
        CurrentUser? currentUser = null)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _settings = settings;

        // Without a user, a placeholder seller with id 0 and empty names is used, so CanVoid then
        // depends on what the Seller role allows.
        _currentUser = currentUser ?? new CurrentUser(0, string.Empty, string.Empty, Core.UserRole.Seller);

        FindCommand = new AsyncRelayCommand(FindAsync);
        VoidCommand = new AsyncRelayCommand(VoidAsync, () => CanVoid);
        RequestVoidCommand = new RelayCommand(() => IsConfirmVoidVisible = true, () => CanVoid);
        CancelVoidCommand = new RelayCommand(() => IsConfirmVoidVisible = false);
    }

    [ObservableProperty] private string _numberText = string.Empty;
    [ObservableProperty] private ReceiptViewModel? _receipt;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isConfirmVoidVisible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanVoid))]
    private CurrentUser _currentUser;

    public IAsyncRelayCommand FindCommand { get; }

    /// <summary>إلغاء الفاتورة المعروضة إن سمح دور المستخدم ولم تكن ملغاة.</summary>
    public IAsyncRelayCommand VoidCommand { get; }

    public IRelayCommand RequestVoidCommand { get; }

    public IRelayCommand CancelVoidCommand { get; }

    /// <summary>
    /// True only when a receipt is shown, it is not already voided, and the user holds the
    /// VoidInvoice permission.
    /// </summary>
    public bool CanVoid => CurrentUser.Allows(Core.Permission.VoidInvoice)
                           && Receipt is { IsVoided: false };

    /// <summary>
    /// Changing Receipt does not raise CanVoid on its own, so the property and the enabled state of
    /// both void commands are refreshed here.
    /// </summary>
    partial void OnReceiptChanged(ReceiptViewModel? value)
    {
        OnPropertyChanged(nameof(CanVoid));
        VoidCommand.NotifyCanExecuteChanged();
        RequestVoidCommand.NotifyCanExecuteChanged();
    }

    private async Task FindAsync()
    {
        // Both are cleared first so that a failed lookup never leaves an older receipt or message
        // on screen.
        Error = null;
        Receipt = null;

        // NumberStyles.None accepts digits only: "0042" parses to 42, while " 42", "-42", "4,2"
        // and an empty box all fail.
        if (!long.TryParse(NumberText, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            Error = "الرقم المكتوب غير صحيح";
            return;
        }

        try
        {
            if (await _sales.FindByNumberAsync(number) is not { } invoice)
            {
                Error = "غير موجود";
                return;
            }

            Receipt = await BuildReceiptAsync(invoice);
        }
        catch (Exception e)
        {
            Error = ErrorMessages.For(e);
        }
    }

    private async Task VoidAsync()
    {
        // The receipt or user may have changed since the button was enabled, so the rule is
        // checked again here.
        if (Receipt is null || !CanVoid)
        {
            return;
        }

        IsConfirmVoidVisible = false;
        IsBusy = true;
        try
        {
            var id = Receipt.Id;
            await _sales.VoidAsync(id);

            // The invoice is read again by id so the card shows its stored voided state; if it is
            // no longer found, the card is cleared.
            var updated = await _sales.FindAsync(id);
            Receipt = updated is null ? null : await BuildReceiptAsync(updated);
        }
        catch (Exception e)
        {
            Error = ErrorMessages.For(e);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>اسم المتجر الذي يظهر في أعلى الإيصال؛ فارغ حين لا تتوفر الإعدادات.</summary>
    private async Task<string> ReadShopNameAsync()
    {
        if (_settings is null)
        {
            return string.Empty;
        }

        try
        {
            // Missing settings or any failure yields an empty name rather than blocking the
            // receipt.
            return (await _settings.GetAsync())?.ShopName ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// يبني البطاقة مع أسماء أصنافها واسم المتجر.
    /// </summary>
    private async Task<ReceiptViewModel> BuildReceiptAsync(Core.Invoice invoice)
    {
        // Names are fetched once per distinct item id, so three lines of the same item make one
        // catalog call; an item the catalog does not return gets an empty name.
        var names = new Dictionary<long, string>();
        foreach (var line in invoice.Lines)
        {
            if (!names.ContainsKey(line.ItemId))
            {
                var item = await _catalog.FindAsync(line.ItemId);
                names[line.ItemId] = item?.Name ?? string.Empty;
            }
        }

        var shopName = await ReadShopNameAsync();
        return new ReceiptViewModel(invoice, names, shopName);
    }
}
