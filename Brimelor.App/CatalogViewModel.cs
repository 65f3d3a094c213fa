/*
 * Drives a catalogue screen. It loads items as display rows and keeps a by-id cache, so that
 * selecting a row can refill the editable name, barcode, price and margin text from the full item.
 * Add and save build a request from those text fields. A price suggestion is held apart and copied
 * into the price text only when applied, and nothing is stored until save. Every editing command
 * requires the ManageCatalog permission, and the stock list loads only with ViewReports. Each
 * operation clears the error, sets IsBusy, and turns any exception into Error text.
 */
using System.Globalization;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>Catalog management, a price suggestion, and read-only stock.</summary>
public sealed partial class CatalogViewModel : ObservableObject, IScreenLoad
{
    private readonly ICatalogService _catalog;
    /// <summary>
    /// When no user is given, every permission check below yields false, so all commands are
    /// disabled and the stock section stays empty.
    /// </summary>
    private readonly CurrentUser? _currentUser;
    private readonly Action? _openExcel;
    /// <summary>
    /// Full items from the last refresh, keyed by id. The display rows carry only formatted text,
    /// so selection looks up the full item here.
    /// </summary>
    private readonly Dictionary<long, CatalogItem> _byId = new();
    /// <summary>
    /// Raw value of the last suggestion. Zero means there is none, which is what
    /// ApplySuggestionAsync checks.
    /// </summary>
    private long _suggestedPrice;

    [ObservableProperty]
    private string? _nameText;

    [ObservableProperty]
    private string? _barcodeText;

    [ObservableProperty]
    private string? _priceText;

    [ObservableProperty]
    private string? _marginText;

    [ObservableProperty]
    private string _suggestedPriceText = string.Empty;

    /// <summary>
    /// Raises IsEmpty as well, because that flag depends on the item count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<CatalogRow> _items = Array.Empty<CatalogRow>();

    [ObservableProperty]
    private IReadOnlyList<StockLineRow> _stockLines = Array.Empty<StockLineRow>();

    [ObservableProperty]
    private CatalogRow? _selectedItem;

    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// Raises IsEmpty too, so the empty state stays hidden while a load is running.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isBusy;

    /// <summary><see langword="true"/> while not busy and the catalogue is empty.</summary>
    public bool IsEmpty => !IsBusy && Items.Count == 0;

    /// <summary>Adds the catalogue draft, gated by permission.</summary>
    public IAsyncRelayCommand AddCommand { get; }

    /// <summary>Requests a price suggestion for the selected item.</summary>
    public IAsyncRelayCommand SuggestCommand { get; }

    /// <summary>Copies the suggestion into the editable price without saving.</summary>
    public IAsyncRelayCommand ApplySuggestionCommand { get; }

    /// <summary>Saves the selected item.</summary>
    public IAsyncRelayCommand SaveCommand { get; }

    /// <summary>Archives the selected item.</summary>
    public IAsyncRelayCommand ArchiveCommand { get; }

    /// <summary>Opens the import screen, gated by permission.</summary>
    public IRelayCommand ExcelCommand { get; }

    /// <summary>Creates a catalogue view model over the given client.</summary>
    /// <param name="catalog">The catalogue client.</param>
    /// <param name="currentUser">The signed-in user, for permission gating.</param>
    /// <param name="openExcel">Opens the import screen.</param>
    public CatalogViewModel(ICatalogService catalog, CurrentUser? currentUser = null, Action? openExcel = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _currentUser = currentUser;
        _openExcel = openExcel;

        // CanEdit depends only on the user fixed at construction. Only the selection-dependent
        // commands are re-queried, from OnSelectedItemChanged.
        AddCommand = new AsyncRelayCommand(AddAsync, () => CanEdit);
        SuggestCommand = new AsyncRelayCommand(SuggestAsync, () => SelectedItem is not null && CanEdit);
        ApplySuggestionCommand = new AsyncRelayCommand(ApplySuggestionAsync, () => CanEdit);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => SelectedItem is not null && CanEdit);
        ArchiveCommand = new AsyncRelayCommand(ArchiveAsync, () => SelectedItem is not null && CanEdit);
        // If no openExcel callback was supplied, this command is enabled for permitted users but
        // does nothing.
        ExcelCommand = new RelayCommand(() => _openExcel?.Invoke(), () => CanExcelImport);
    }

    /// <summary><see langword="true"/> when the user may manage the catalogue.</summary>
    public bool CanEdit => _currentUser?.Allows(Permission.ManageCatalog) ?? false;

    /// <summary><see langword="true"/> when the user may import workbooks.</summary>
    public bool CanExcelImport => _currentUser?.Allows(Permission.ManageCatalog) ?? false;

    /// <summary><see langword="true"/> when the user may see the stock section.</summary>
    public bool CanViewStock => _currentUser?.Allows(Permission.ViewReports) ?? false;

    /// <summary>Loads the catalogue and, where permitted, the stock view.</summary>
    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Error = null;
            // Runs before the stock fetch. If listing fails, the stock request is skipped and
            // StockLines keeps its previous value.
            await RefreshItemsAsync();
            if (CanViewStock)
            {
                IReadOnlyList<StockLine> stock = await _catalog.StockAsync();
                // Quantities use the invariant culture, so digits do not vary with the user's
                // locale.
                StockLines = stock.Select(s => new StockLineRow(
                    s.ItemId,
                    s.Name,
                    s.Quantity.ToString(CultureInfo.InvariantCulture),
                    Money.FormatPounds(s.TotalCost),
                    Money.FormatPounds(s.AverageCost))).ToList();
            }
            else
            {
                // Clears any stock shown earlier, so a user without ViewReports never sees stale
                // lines.
                StockLines = Array.Empty<StockLineRow>();
            }
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RefreshItemsAsync()
    {
        var items = await _catalog.ListAsync(true);
        // The cache is rebuilt from scratch, so ids that the new list no longer contains stop
        // resolving on selection.
        _byId.Clear();
        foreach (CatalogItem item in items)
        {
            _byId[item.ItemId] = item;
        }

        // The cache is filled before Items is set. Any selection change caused by the new list
        // then finds its item.
        Items = items.Select(ToRow).ToList();
    }

    private async Task AddAsync()
    {
        if (!CanEdit)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // A malformed price or margin throws here, before any call, and the catch shows it as
            // Error.
            CatalogItemRequest request = BuildRequest();
            await _catalog.AddAsync(request);
            await RefreshItemsAsync();
            // The draft is cleared only after both the add and the refresh succeed. On failure the
            // text stays so the user can correct it.
            NameText = string.Empty;
            BarcodeText = string.Empty;
            PriceText = string.Empty;
            MarginText = string.Empty;
            ClearSuggestion();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SuggestAsync()
    {
        if (SelectedItem is null || !CanEdit)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Clearing first means a failed request leaves no earlier suggestion that could still
            // be applied.
            ClearSuggestion();
            long suggested = await _catalog.SuggestPriceAsync(SelectedItem.ItemId);
            _suggestedPrice = suggested;
            SuggestedPriceText = Money.FormatPounds(suggested);
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task ApplySuggestionAsync()
    {
        // A cleared or zero suggestion leaves the price text unchanged. The value only reaches the
        // item when SaveCommand runs.
        if (_suggestedPrice > 0)
        {
            PriceText = EditablePounds(_suggestedPrice);
        }

        return Task.CompletedTask;
    }

    private async Task SaveAsync()
    {
        if (SelectedItem is null || !CanEdit)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            CatalogItemRequest request = BuildRequest();
            await _catalog.UpdateAsync(SelectedItem.ItemId, request);
            // LoadAsync catches and reports its own errors and resets IsBusy itself. This catch
            // therefore handles only request building and the update.
            await LoadAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ArchiveAsync()
    {
        if (SelectedItem is null || !CanEdit)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Archiving passes true. The item list is then reloaded along with stock.
            await _catalog.SetArchivedAsync(SelectedItem.ItemId, true);
            await LoadAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearSuggestion()
    {
        // Both the raw value and its text are reset together, so the shown suggestion always
        // matches what Apply would use.
        _suggestedPrice = 0;
        SuggestedPriceText = string.Empty;
    }

    private CatalogItemRequest BuildRequest()
    {
        // A null price becomes an empty string, so parsing happens on empty input rather than on
        // null.
        long price = Money.ParsePounds(PriceText ?? string.Empty);
        // NumberStyles.None accepts only plain digits. For example "15" gives 15, while "", " 15",
        // "-5" and "15.5" throw FormatException, which reaches Error.
        int margin = int.Parse(MarginText ?? string.Empty, NumberStyles.None, CultureInfo.InvariantCulture);
        // An empty barcode is sent as null rather than as an empty string.
        string? barcode = string.IsNullOrEmpty(BarcodeText) ? null : BarcodeText;
        return new CatalogItemRequest(NameText ?? string.Empty, barcode, price, margin);
    }

    /// <summary>
    /// Removes commas from the formatted amount so the text can be edited and parsed back. If
    /// formatting produced "1,234.50", the field would show "1234.50".
    /// </summary>
    private static string EditablePounds(long piasters) =>
        Money.FormatPounds(piasters).Replace(",", string.Empty, StringComparison.Ordinal);

    private static CatalogRow ToRow(CatalogItem item) =>
        new(
            item.ItemId,
            item.Name,
            Money.FormatPounds(item.SalePrice),
            item.Quantity.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Generated property hook, called whenever the selection changes.
    /// </summary>
    partial void OnSelectedItemChanged(CatalogRow? value)
    {
        SuggestCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        ArchiveCommand.NotifyCanExecuteChanged();
        // Drops the previous item's suggestion so it cannot be applied to the newly selected item.
        ClearSuggestion();

        // When the selection is cleared or the id is missing from the cache, the edit fields keep
        // their previous text.
        if (value is not null && _byId.TryGetValue(value.ItemId, out CatalogItem? item))
        {
            NameText = item.Name;
            BarcodeText = item.Barcode;
            PriceText = EditablePounds(item.SalePrice);
            MarginText = item.MarginPercent.ToString(CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>One catalogue row as display-ready text.</summary>
/// <param name="ItemId">The row id.</param>
/// <param name="Name">The display name.</param>
/// <param name="PriceText">The formatted sale price.</param>
/// <param name="QuantityText">The on-hand quantity as text.</param>
public sealed record CatalogRow(long ItemId, string Name, string PriceText, string QuantityText);

/// <summary>One stock line as display-ready text.</summary>
/// <param name="ItemId">The row id.</param>
/// <param name="Name">The display name.</param>
/// <param name="QuantityText">The on-hand quantity.</param>
/// <param name="TotalCostText">The formatted total cost.</param>
/// <param name="AverageCostText">The formatted average cost.</param>
public sealed record StockLineRow(long ItemId, string Name, string QuantityText, string TotalCostText, string AverageCostText);
