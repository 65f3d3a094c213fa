/*
 * Builds today's audit screen. LoadAsync pairs each audit entry with a user's display name, a
 * local time string and an amount, and VerifyAsync asks the audit service to check the chain and
 * turns its verdict into a status line. Both steps refuse to run without the ViewAudit permission.
 * They share IsBusy and Error, and report any failure through Error rather than throwing.
 */
using System.Collections.Generic;
using System.Globalization;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// Today's audit lines, with the user's name and any amount, and the chain check.
/// </summary>
public sealed partial class AuditViewModel : ObservableObject, IScreenLoad
{
    /// <summary>
    /// The actions whose lines show an amount. Every other line has no amount to show.
    /// </summary>
    private static readonly HashSet<AuditAction> MoneyActions = new()
    {
        AuditAction.Sale,
        AuditAction.PurchaseRecorded,
        AuditAction.InvoiceVoided,
        AuditAction.OwnerMovementRecorded,
        AuditAction.PurchaseReversed,
        AuditAction.ExpenseRecorded,
        AuditAction.ExpenseReversed,
        AuditAction.OwnerMovementReversed,
        AuditAction.CashCounted,
    };

    private readonly IAuditService _audit;
    private readonly IUsersService _users;
    /// <summary>
    /// A null user makes CanViewAudit false, so the screen never loads lines or verifies.
    /// </summary>
    private readonly CurrentUser? _currentUser;

    [ObservableProperty]
    private IReadOnlyList<AuditRow> _lines = [];

    [ObservableProperty]
    private string _verifyText = string.Empty;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    public AuditViewModel(IAuditService audit, IUsersService users, CurrentUser? currentUser = null)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _users = users ?? throw new ArgumentNullException(nameof(users));
        _currentUser = currentUser;

        // The command's can-execute follows the same permission check as the load.
        VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => CanViewAudit);

        // Setting Error here lets the screen show the refusal before any load is attempted.
        if (!CanViewAudit)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
        }
    }

    /// <summary>
    /// No user, or a user without ViewAudit, gives false.
    /// </summary>
    public bool CanViewAudit => _currentUser?.Allows(Permission.ViewAudit) ?? false;

    public IAsyncRelayCommand VerifyCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            // IsBusy is set before the permission check, so the early return still passes through
            // the finally that clears it.
            IsBusy = true;
            Error = null;
            if (!CanViewAudit)
            {
                Error = "ليست لديك صلاحية لهذه العملية";
                return;
            }

            var accounts = await _users.ListAsync();
            // Two accounts with the same Id make ToDictionary throw, which ends up in Error
            // instead of lines.
            var names = accounts.ToDictionary(a => a.Id, a => a.DisplayName);
            var entries = await _audit.ForTodayAsync();
            // Each time is shifted to the Khartoum offset before formatting. An entry whose user
            // is not in the list gets an empty name.
            Lines = entries.Select(e => new AuditRow(
                    e.Id,
                    e.AtUtc.ToOffset(BusinessCalendar.KhartoumOffset)
                        .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    names.TryGetValue(e.UserId, out var name) ? name : string.Empty,
                    AuditLabels.For(e.Action),
                    AmountText(e)))
                .ToList();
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

    private async Task VerifyAsync()
    {
        // This repeats the permission guard, so a direct call without the permission only sets the
        // refusal.
        if (!CanViewAudit)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            var verdict = await _audit.VerifyAsync();
            // An intact verdict with EntryCount 42 gives the intact message with 42 filled in. A
            // broken one names FirstBrokenId instead.
            VerifyText = verdict.IsIntact
                ? string.Format(CultureInfo.InvariantCulture, "السجل سليم بعدد {0} سطر", verdict.EntryCount)
                : string.Format(
                    CultureInfo.InvariantCulture,
                    "في السجل عبث عند السطر {0}",
                    verdict.FirstBrokenId);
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

    /// <summary>The amount a line writes, empty where there is none worth showing.</summary>
    private static string AmountText(AuditEntry entry)
        => entry.Amount is { } amount && MoneyActions.Contains(entry.Action)
            ? Money.FormatPounds(amount)
            : string.Empty;
}
