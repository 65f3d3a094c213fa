/*
 * Drives a screen for recording stock purchases in pounds or dirhams and for reversing today's
 * entries. LoadAsync loads the active catalog, fetches today's dirham rate and then rebuilds
 * today's purchase list. RecordAsync and ReverseAsync call the purchases service and then rebuild
 * that list again. Changing the currency, quantity or unit cost recomputes a pounds preview from
 * the cached rate. The catalog selection and SelectedItemId mirror each other through a guard
 * flag, and both commands re-query whether they can run when the selection or the day list
 * changes.
 */
using System.Globalization;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class PurchasesViewModel : ObservableObject, IScreenLoad
{
    private readonly ICatalogService _catalog;
    private readonly IPurchasesService _purchases;
    private readonly IDirhamRateService _rates;
    /// <summary>
    /// Optional. When it is null, CanRecord and CanReverse are both false, so the day list stays
    /// empty and nothing can be reversed.
    /// </summary>
    private readonly CurrentUser? _currentUser;

    /// <summary>
    /// Holds the ids of today's purchases that a reversal row points at. It is rebuilt on each
    /// refresh and read by CanReverseSelected.
    /// </summary>
    private readonly HashSet<long> _reversedIds = new();

    /// <summary>
    /// Cached by LoadAsync and used by the preview and by dirham recording. Null means no rate has
    /// been entered for today.
    /// </summary>
    private DirhamRate? _rate;
    /// <summary>
    /// Set while OnSelectedItemIdChanged writes SelectedCatalogItem, so the catalog-item handler
    /// does not write the id back and loop.
    /// </summary>
    private bool _syncingSelection;

    [ObservableProperty] private IReadOnlyList<CatalogItem> _items = Array.Empty<CatalogItem>();
    [ObservableProperty] private CatalogItem? _selectedCatalogItem;
    [ObservableProperty] private long _selectedItemId;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsPounds))]
    private bool _isDirhams;
    [ObservableProperty] private bool _canBuyInDirhams;
    [ObservableProperty] private string _rateText = string.Empty;

    [ObservableProperty] private string? _quantityText;
    [ObservableProperty] private string? _unitCostText;
    [ObservableProperty] private string _previewTotalText = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private IReadOnlyList<PurchaseRow> _dayPurchases = Array.Empty<PurchaseRow>();

    [ObservableProperty] private PurchaseRow? _selectedPurchase;

    [ObservableProperty] private string? _error;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private bool _isBusy;

    public PurchasesViewModel(
        ICatalogService catalog,
        IPurchasesService purchases,
        IDirhamRateService rates,
        CurrentUser? currentUser = null)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _purchases = purchases ?? throw new ArgumentNullException(nameof(purchases));
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        _currentUser = currentUser;

        // Recording needs a chosen item. The predicate is re-checked whenever SelectedItemId
        // changes.
        RecordCommand = new AsyncRelayCommand(RecordAsync, () => SelectedItemId > 0);
        ReverseCommand = new AsyncRelayCommand(ReverseAsync, CanReverseSelected);
    }

    public bool CanReverse => _currentUser?.Allows(Permission.ReversePurchase) ?? false;

    public bool CanRecord => _currentUser?.Allows(Permission.RecordPurchase) ?? false;

    public bool IsPounds
    {
        get => !IsDirhams;
        set => IsDirhams = !value;
    }

    /// <summary>
    /// Depends on IsBusy so that the empty-day state is not shown while a load or command is still
    /// running.
    /// </summary>
    public bool IsDayEmpty => !IsBusy && DayPurchases.Count == 0;

    public IAsyncRelayCommand RecordCommand { get; }

    public IAsyncRelayCommand ReverseCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Error = null;
            IReadOnlyList<CatalogItem> catalog = await _catalog.ListAsync(includeArchived: false);
            Items = catalog.ToList();

            // Without today's rate a dirham purchase cannot be converted into pounds,
            // so buying in dirhams is disabled and the choice falls back to pounds.
            _rate = await _rates.TodayAsync();
            CanBuyInDirhams = _rate is not null;
            if (_rate is null && IsDirhams)
            {
                IsDirhams = false;
            }

            RateText = _rate is null
                ? "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا"
                : Money.FormatDirhams(_rate.PiastersPerDirham);

            // Runs after the rate is known, so the preview that follows uses whatever quantity and
            // cost text is already typed.
            await RefreshDayAsync();
            UpdatePreview();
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

    private async Task RefreshDayAsync()
    {
        // Users without record permission get an empty list. The reversed set is also cleared so
        // that no stale id stays behind.
        if (!CanRecord)
        {
            DayPurchases = Array.Empty<PurchaseRow>();
            _reversedIds.Clear();
            ReverseCommand.NotifyCanExecuteChanged();
            return;
        }

        IReadOnlyList<Purchase> today = await _purchases.ForTodayAsync();
        // Archived items are included so that purchases of items no longer offered still show
        // their name. An item missing from the catalog gets a fixed fallback name.
        IReadOnlyList<CatalogItem> catalog = await _catalog.ListAsync(includeArchived: true);
        var names = catalog.ToDictionary(i => i.ItemId, i => i.Name);

        // A row whose id is some other row's ReversesId has already been undone
        // and cannot be reversed again.
        _reversedIds.Clear();
        foreach (Purchase p in today)
        {
            if (p.ReversesId is long reversed)
            {
                _reversedIds.Add(reversed);
            }
        }

        // Rows are ordered by id, so a reversal appears after the purchase it undoes whenever its
        // id is larger.
        DayPurchases = today
            .OrderBy(p => p.Id)
            .Select(p => new PurchaseRow(
                Id: p.Id,
                ItemId: p.ItemId,
                Name: names.GetValueOrDefault(p.ItemId, "صنف محذوف"),
                QuantityText: p.Quantity.ToString(CultureInfo.InvariantCulture),
                UnitCostText: PurchaseUnitCostText(p),
                TotalCostText: Money.FormatPounds(p.TotalCost),
                IsReversal: p.ReversesId is not null))
            .ToList();

        ReverseCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// For example, if row 9 has ReversesId 5, then row 9 is a reversal and id 5 is in the reversed
    /// set, so neither row can be reversed.
    /// </summary>
    private bool CanReverseSelected() =>
        CanReverse &&
        SelectedPurchase is { IsReversal: false } row &&
        !_reversedIds.Contains(row.Id);

    /// <summary>
    /// Shows, while the operator is still typing, the pounds total a dirham purchase
    /// will be recorded at.
    /// </summary>
    private void UpdatePreview()
    {
        // Pound purchases need no conversion, so the preview appears only for dirham purchases
        // with a known rate.
        if (!IsDirhams || _rate is null)
        {
            PreviewTotalText = string.Empty;
            return;
        }

        // Any parse or conversion failure, such as empty or half-typed text, blanks the preview
        // instead of showing an error while the operator types.
        try
        {
            long quantity = ParseQuantity(QuantityText);
            long unitCostFils = Money.ParseDirhams(UnitCostText ?? string.Empty);
            long totalPiasters = PurchaseCost.ToPiasters(quantity, unitCostFils, _rate.PiastersPerDirham);
            PreviewTotalText = Money.FormatPounds(totalPiasters);
        }
        catch (Exception)
        {
            PreviewTotalText = string.Empty;
        }
    }

    private async Task RecordAsync()
    {
        // Guards direct calls. The command's predicate already disables it when no item is chosen.
        if (SelectedItemId <= 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;

            // Checked before parsing so that a missing rate reports its own message rather than a
            // parse error.
            if (IsDirhams && _rate is null)
            {
                Error = "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا";
                return;
            }

            long quantity = ParseQuantity(QuantityText);

            if (IsDirhams)
            {
                long unitCostFils = Money.ParseDirhams(UnitCostText ?? string.Empty);
                await _purchases.RecordInDirhamsAsync(SelectedItemId, quantity, unitCostFils);
            }
            else
            {
                long unitCostPiasters = Money.ParsePounds(UnitCostText ?? string.Empty);
                await _purchases.RecordInPoundsAsync(SelectedItemId, quantity, unitCostPiasters);
            }

            // Inputs are cleared only after the service call succeeds. On failure the catch keeps
            // them so the operator can correct them.
            QuantityText = string.Empty;
            UnitCostText = string.Empty;
            PreviewTotalText = string.Empty;
            await RefreshDayAsync();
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

    private async Task ReverseAsync()
    {
        // Repeats the permission check, so a direct call without the ReversePurchase permission
        // does nothing.
        if (SelectedPurchase is null || !CanReverse)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            await _purchases.ReverseAsync(SelectedPurchase.Id);
            // Cleared before the refresh because the rebuilt list holds new row objects. The
            // change handler also re-queries the reverse command.
            SelectedPurchase = null;
            await RefreshDayAsync();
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

    /// <summary>
    /// Quantities are a whole number of units.
    /// </summary>
    private static long ParseQuantity(string? text) =>
        long.Parse(text ?? string.Empty, NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Shows the unit cost in the currency the purchase was made in. A missing amount for that
    /// currency is formatted as zero.
    /// </summary>
    private static string PurchaseUnitCostText(Purchase purchase) =>
        purchase.Currency == PurchaseCurrency.Dirham
            ? Money.FormatDirhams(purchase.UnitCostFils.GetValueOrDefault())
            : Money.FormatPounds(purchase.UnitCostPiasters.GetValueOrDefault());

    /// <summary>
    /// A null selection is ignored, so clearing the picker keeps the last chosen id and the record
    /// command stays enabled.
    /// </summary>
    partial void OnSelectedCatalogItemChanged(CatalogItem? value)
    {
        if (_syncingSelection || value is null)
        {
            return;
        }

        SelectedItemId = value.ItemId;
    }

    /// <summary>
    /// For example, setting the id to 7 selects the catalog item whose ItemId is 7, or null if none
    /// matches. The guard keeps OnSelectedCatalogItemChanged from writing the id back.
    /// </summary>
    partial void OnSelectedItemIdChanged(long value)
    {
        if (_syncingSelection)
        {
            return;
        }

        _syncingSelection = true;
        SelectedCatalogItem = Items.FirstOrDefault(i => i.ItemId == value);
        _syncingSelection = false;

        RecordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each change to the currency or the typed inputs recomputes the pounds preview immediately.
    /// </summary>
    partial void OnIsDirhamsChanged(bool value) => UpdatePreview();

    partial void OnQuantityTextChanged(string? value) => UpdatePreview();

    partial void OnUnitCostTextChanged(string? value) => UpdatePreview();

    partial void OnSelectedPurchaseChanged(PurchaseRow? value) => ReverseCommand.NotifyCanExecuteChanged();
}
