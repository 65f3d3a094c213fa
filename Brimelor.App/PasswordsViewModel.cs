/*
 * Backs a screen for changing two passwords: the signed-in user's own password and the shop-wide
 * one. Each command first checks that the new password matches its confirmation. It then sets
 * IsBusy, clears Error and calls the auth service. Input fields are emptied only when the call
 * succeeds. Any exception becomes Error text through ErrorMessages.For, and IsBusy is reset in
 * finally.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brimelor.Client;
using Brimelor.Core;

namespace Brimelor.App;

/// <summary>واجهة كلمتي المرور: كلمة مرور المستخدم يغيّرها كل مستخدم لنفسه؛ وكلمة مرور المحل
/// يغيّرها من يملك الصلاحية. لا يعرض هذا النموذج أي خطوة لاسترجاع كلمة مرور المحل بعد نسيانها.</summary>
public sealed partial class PasswordsViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    /// <summary>
    /// Null when no user is supplied, in which case CanChangeShopPassword is false and the shop
    /// command stays disabled.
    /// </summary>
    private readonly CurrentUser? _currentUser;

    [ObservableProperty]
    private string? _currentPasswordText;

    [ObservableProperty]
    private string? _newPasswordText;

    [ObservableProperty]
    private string? _confirmPasswordText;

    [ObservableProperty]
    private string? _newShopPasswordText;

    [ObservableProperty]
    private string? _confirmShopPasswordText;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    public PasswordsViewModel(IAuthService auth, CurrentUser? currentUser = null)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _currentUser = currentUser;
        ChangeOwnPasswordCommand = new AsyncRelayCommand(ChangeOwnPasswordAsync);
        ChangeShopPasswordCommand = new AsyncRelayCommand(ChangeShopPasswordAsync, () => CanChangeShopPassword);
    }

    /// <summary>تغيير كلمة مرور المحل متاح فقط لمستخدم حالي يملك هذه الصلاحية؛ ومن دون مستخدم حالي
    /// لا يُتاح.</summary>
    public bool CanChangeShopPassword => _currentUser?.Allows(Permission.ManageUsers) ?? false;

    /// <summary>يغيّر المستخدم الحالي كلمة مروره بنفسه إثباتاً لكلمته الحالية؛ ومطابقة التأكيد
    /// يُتحقق منها هنا قبل الإرسال.</summary>
    public IAsyncRelayCommand ChangeOwnPasswordCommand { get; }

    public IAsyncRelayCommand ChangeShopPasswordCommand { get; }

    private async Task ChangeOwnPasswordAsync()
    {
        // The comparison is ordinal, so "abc" against "ABC" counts as a mismatch. Two null fields
        // compare equal and pass this check.
        if (!string.Equals(NewPasswordText, ConfirmPasswordText, StringComparison.Ordinal))
        {
            Error = "كلمتا المرور غير متطابقتين";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Null fields are sent as empty strings. The fields are cleared only after the await
            // returns, so a failure leaves the typed input in place for correction.
            await _auth.ChangeOwnPasswordAsync(CurrentPasswordText ?? string.Empty, NewPasswordText ?? string.Empty);
            CurrentPasswordText = string.Empty;
            NewPasswordText = string.Empty;
            ConfirmPasswordText = string.Empty;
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

    private async Task ChangeShopPasswordAsync()
    {
        // Checked again here so that a direct Execute call is refused with a message instead of
        // reaching the service.
        if (!CanChangeShopPassword)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        if (!string.Equals(NewShopPasswordText, ConfirmShopPasswordText, StringComparison.Ordinal))
        {
            Error = "كلمتا المرور غير متطابقتين";
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;

            string candidate = NewShopPasswordText ?? string.Empty;
            // Runs inside the try, so a policy rejection is shown through ErrorMessages.For like a
            // service error, and the service is never called.
            ShopPasswordPolicy.Validate(candidate);

            await _auth.ChangeShopPasswordAsync(candidate);
            NewShopPasswordText = string.Empty;
            ConfirmShopPasswordText = string.Empty;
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
}
