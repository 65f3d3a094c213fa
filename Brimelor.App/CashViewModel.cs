/*
 * Drives a cash screen that loads the expected cash position, records a counted amount, records
 * owner deposits and withdrawals, and reverses a selected movement, all through ICashService. Two
 * permission checks on the optional current user decide what is shown and which commands may run.
 * Each async action sets IsBusy, clears Error and calls the service. Any exception becomes Error
 * via ErrorMessages.For, and IsBusy is cleared in finally. After an owner movement or reversal
 * succeeds, today's movements are fetched again and mapped into CashMovementRow items, and
 * LoadAsync fills that same list initially.
 */
using System.Threading.Channels;
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Devices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class CashViewModel : ObservableObject, IScreenLoad
{
    private readonly ICashService _cash;
    /// <summary>
    /// Optional; when null, CanOwnerMove and ViewCashPosition are both false, so the position, the
    /// day list and all owner commands are shut off.
    /// </summary>
    private readonly CurrentUser? _currentUser;

    public CashViewModel(ICashService cash, CurrentUser? currentUser = null)
    {
        _cash = cash ?? throw new ArgumentNullException(nameof(cash));
        _currentUser = currentUser;
        // Each command's can-execute lambda is read whenever the command evaluates.
        // ReverseMovementCommand is re-queried on selection change by OnSelectedMovementChanged.
        ShowPositionCommand = new AsyncRelayCommand(ShowPositionAsync, () => ViewCashPosition);
        CountCommand = new AsyncRelayCommand(CountAsync);
        DepositCommand = new AsyncRelayCommand(DepositAsync, () => CanOwnerMove);
        WithdrawCommand = new AsyncRelayCommand(WithdrawAsync, () => CanOwnerMove);
        ReverseMovementCommand = new AsyncRelayCommand(ReverseMovementAsync, () => SelectedMovement is not null && CanOwnerMove);
    }

    /// <summary>
    /// Comparing with true maps both a null user and a refused permission to false.
    /// </summary>
    public bool CanOwnerMove => _currentUser?.Allows(Permission.RecordOwnerMovement) == true;

    public bool ViewCashPosition => _currentUser?.Allows(Permission.ViewCashPosition) == true;

    [ObservableProperty]
    private string? _expectedText;

    [ObservableProperty]
    private string? _countedText;

    [ObservableProperty]
    private string? _lastCountMessage;

    [ObservableProperty]
    private string? _differenceText;

    [ObservableProperty]
    private string? _movementAmountText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private IReadOnlyList<CashMovementRow> _dayMovements = [];

    [ObservableProperty]
    private CashMovementRow? _selectedMovement;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private bool _isBusy;

    /// <summary>
    /// DayMovements and IsBusy both notify this property. The empty state therefore stays hidden
    /// while a load runs and shows only once it finishes with zero rows.
    /// </summary>
    public bool IsDayEmpty => !IsBusy && DayMovements.Count == 0;

    public IAsyncRelayCommand ShowPositionCommand { get; }

    public IAsyncRelayCommand CountCommand { get; }

    public IAsyncRelayCommand DepositCommand { get; }

    public IAsyncRelayCommand WithdrawCommand { get; }

    public IAsyncRelayCommand ReverseMovementCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Error = null;

            // Without the view permission the service is not called and the list is set to empty.
            DayMovements = ViewCashPosition ? await LoadDayMovementsAsync() : [];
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

    private async Task ShowPositionAsync()
    {
        if (!ViewCashPosition)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            var position = await _cash.PositionAsync();
            ExpectedText = Money.FormatPounds(position.Expected);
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

    private async Task CountAsync()
    {
        IsBusy = true;
        try
        {
            Error = null;
            // A null entry is parsed as empty text. A parse failure lands in the catch and becomes
            // Error.
            var counted = Money.ParsePounds(CountedText ?? string.Empty);
            var count = await _cash.CountAsync(counted);
            LastCountMessage = "تم العدّ";
            CountedText = string.Empty;
            // The count is sent to the service even without the view permission. Only the returned
            // difference is withheld, and it is set to null.
            DifferenceText = ViewCashPosition ? Money.FormatPounds(count.Difference) : null;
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

    private async Task DepositAsync()
    {
        // Guards the method itself as well as the command. A refusal sets Error to a fixed message
        // and skips the service.
        if (!CanOwnerMove)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            var amount = Money.ParsePounds(MovementAmountText ?? string.Empty);
            // Zero and negative amounts are rejected before any service call. The early return
            // still runs finally, so IsBusy goes back to false.
            if (amount <= 0)
            {
                Error = "قيمة غير مقبولة؛ راجع الخانات";
                return;
            }

            await _cash.RecordOwnerMovementAsync(CashMovementKind.OwnerDeposit, amount);
            // The input is cleared and the list reloaded only after the service call returns
            // without throwing.
            MovementAmountText = string.Empty;
            DayMovements = await LoadDayMovementsAsync();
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

    private async Task WithdrawAsync()
    {
        if (!CanOwnerMove)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            var amount = Money.ParsePounds(MovementAmountText ?? string.Empty);
            if (amount <= 0)
            {
                Error = "قيمة غير مقبولة؛ راجع الخانات";
                return;
            }

            // Same flow as DepositAsync; only the movement kind sent differs.
            await _cash.RecordOwnerMovementAsync(CashMovementKind.OwnerWithdrawal, amount);
            MovementAmountText = string.Empty;
            DayMovements = await LoadDayMovementsAsync();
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

    private async Task ReverseMovementAsync()
    {
        if (SelectedMovement is null || !CanOwnerMove)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Only the row Id is sent. The list is then reloaded rather than edited locally, so it
            // reflects whatever the service now returns for today.
            await _cash.ReverseMovementAsync(SelectedMovement.Id);
            DayMovements = await LoadDayMovementsAsync();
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

    private async Task<IReadOnlyList<CashMovementRow>> LoadDayMovementsAsync()
    {
        // Each service item maps to one row. OwnerDeposit gets the first label and every other
        // kind gets the second, and the amount is formatted with Money.FormatPounds.
        var today = await _cash.MovementsForTodayAsync();
        return today
            .Select(m => new CashMovementRow(
                m.Id,
                m.Kind == CashMovementKind.OwnerDeposit ? "إيداع" : "سحب",
                Money.FormatPounds(m.Amount),
                m.IsReversal))
            .ToList();
    }

    /// <summary>
    /// Hook generated for the selectedMovement observable property. It makes the reverse command
    /// re-check that a row is selected.
    /// </summary>
    partial void OnSelectedMovementChanged(CashMovementRow? value) => ReverseMovementCommand.NotifyCanExecuteChanged();
}
