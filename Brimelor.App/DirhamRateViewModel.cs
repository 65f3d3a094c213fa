/*
 * Shows today's dirham rate and lets a user holding the record permission enter a new one.
 * LoadAsync and RecordAsync each read today's rate from the service and format it into
 * CurrentRateText. Both wrap their work in IsBusy and route any exception into Error instead of
 * letting it escape. RecordAsync runs only through RecordCommand, which is gated by CanRecord.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>سعر الدرهم — للوضعين: مسؤول ينوي أو مسؤول وبياع يقرآن فقط.</summary>
public sealed partial class DirhamRateViewModel : ObservableObject, IScreenLoad
{
    private readonly IDirhamRateService _rates;
    private readonly CurrentUser? _currentUser;

    [ObservableProperty]
    private string? _rateText;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _currentRateText = string.Empty;

    public DirhamRateViewModel(IDirhamRateService rates, CurrentUser? currentUser = null)
    {
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        _currentUser = currentUser;
        // The command's can-execute check reads CanRecord, so with no current user the command
        // stays disabled.
        RecordCommand = new AsyncRelayCommand(RecordAsync, () => CanRecord);
    }

    /// <summary>تسجيل السعر — امتياز السعر أكثر من مجرد النطاق.</summary>
    public bool CanRecord => _currentUser?.Allows(Permission.RecordDirhamRate) ?? false;

    public IAsyncRelayCommand RecordCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Error = null;
            // Re-evaluates the command on each load, because CanRecord is computed and raises no
            // change notification of its own.
            RecordCommand.NotifyCanExecuteChanged();
            DirhamRate? r = await _rates.TodayAsync();
            CurrentRateText = r is null
                ? "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا"
                : FormatRate(r);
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

    private async Task RecordAsync()
    {
        // Checked again because the method can still be reached when the command's state is stale.
        if (!CanRecord)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // A null RateText is parsed as an empty string, and anything the parse throws is
            // caught below and shown in Error.
            long pounds = Money.ParseDirhams(RateText ?? string.Empty);
            await _rates.RecordAsync(pounds);
            // The input is cleared only after the service accepted the value, so a failed entry
            // keeps what the user typed.
            RateText = string.Empty;

            // The rate is read back from the service rather than echoing the input, so the display
            // shows what was actually stored.
            DirhamRate? r = await _rates.TodayAsync();
            CurrentRateText = r is null
                ? "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا"
                : FormatRate(r);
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

    private static string FormatRate(DirhamRate rate)
    {
        // The UTC entry time is shifted to the business offset and formatted with the invariant
        // culture, so digits and separators do not follow the UI culture.
        string at = rate.EnteredAtUtc
            .ToOffset(BusinessCalendar.KhartoumOffset)
            .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return Money.FormatDirhams(rate.PiastersPerDirham) + " (" + at + ")";
    }
}
