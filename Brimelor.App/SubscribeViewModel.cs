using System;
using System.Threading.Tasks;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// Self-serve subscribe form: pick monthly/yearly, optionally attach a receipt, submit.
/// </summary>
public sealed partial class SubscribeViewModel : ObservableObject
{
    private readonly Func<Task<byte[]?>>? _receiptPicker;

    /// <summary>
    /// Submit and back are supplied by the caller; this model only holds the plan, prices,
    /// reference and receipt that they read.
    /// </summary>
    public SubscribeViewModel(
        IAsyncRelayCommand submitCommand,
        IAsyncRelayCommand backCommand,
        Func<Task<byte[]?>>? receiptPicker = null)
    {
        SubmitCommand = submitCommand;
        BackCommand = backCommand;
        _receiptPicker = receiptPicker;
        PickReceiptCommand = new AsyncRelayCommand(PickReceiptAsync);
        SelectMonthlyCommand = new RelayCommand(() => Plan = "monthly");
        SelectYearlyCommand = new RelayCommand(() => Plan = "yearly");
    }

    public IAsyncRelayCommand SubmitCommand { get; }

    public IAsyncRelayCommand BackCommand { get; }

    public IAsyncRelayCommand PickReceiptCommand { get; }

    public IRelayCommand SelectMonthlyCommand { get; }

    public IRelayCommand SelectYearlyCommand { get; }

    // Exactly one of IsMonthly/IsYearly is true, never both — the plan picker is single-select.
    public bool IsMonthly => Plan == "monthly";

    public bool IsYearly => Plan == "yearly";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMonthly), nameof(IsYearly))]
    private string _plan = "yearly";

    // Null until the prices are set; the piaster and rate texts are then empty.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MonthlyPiastersText), nameof(YearlyPiastersText),
        nameof(RateText), nameof(MonthlyUsdText), nameof(YearlyUsdText))]
    private LicensePrices? _prices;

    [ObservableProperty]
    private string? _reference;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptDisplayText))]
    private byte[]? _receipt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReceiptDisplayText))]
    private string? _receiptFileName;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    // Display-only: the price in pounds, rounded to the nearest whole pound.
    public string MonthlyPiastersText => Prices is null ? string.Empty : $"{Money.FormatPounds((Prices.MonthlyPiasters + 50) / 100 * 100)} ج.س";

    /// <summary>
    /// Adding 50 before integer division rounds halves up: 1249 piasters shows as 1200, 1250 as
    /// 1300.
    /// </summary>
    public string YearlyPiastersText => Prices is null ? string.Empty : $"{Money.FormatPounds((Prices.YearlyPiasters + 50) / 100 * 100)} ج.س";

    /// <summary>
    /// The rate is shown as given, without the rounding used for the prices.
    /// </summary>
    public string RateText => Prices is null ? string.Empty : $"1 $ = {Money.FormatPounds(Prices.UsdToPiasters)} ج.س";

    // Face value in US dollars; falls back to fixed amounts when no prices are set.
    public string MonthlyUsdText => "$" + (Prices?.MonthlyUsd ?? 10L).ToString("N0");

    /// <summary>
    /// The dollar texts still show when no prices are set, while the pound and rate texts stay
    /// empty.
    /// </summary>
    public string YearlyUsdText => "$" + (Prices?.YearlyUsd ?? 100L).ToString("N0");
    public string Dot {get;} = "·";

    /// <summary>
    /// The prompt shows when either the receipt or its file name is null.
    /// </summary>
    public string ReceiptDisplayText => Receipt is null ? "اختيار صورة الإشعار" : ReceiptFileName ?? "اختيار صورة الإشعار";

    private async Task PickReceiptAsync()
    {
        if (_receiptPicker is null)
        {
            // Without a picker nothing opens and the form shows an error instead.
            Error = "لا يمكن إتمام هذه العملية الآن";
            return;
        }
        var bytes = await _receiptPicker();
        if (bytes is null)
        {
            return; // user cancelled the dialog
        }
        // Setting the receipt before the name raises the display text twice; only the second
        // carries the final name.
        Receipt = bytes;
        // The picker returns bytes only, so the receipt gets a generic name.
        ReceiptFileName = "receipt.png";
    }
}
