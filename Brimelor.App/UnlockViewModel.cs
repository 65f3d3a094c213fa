/*
 * Holds state for two screens: startup unlock, which has separate unlock and forgot commands, and
 * reset by recovery key, which takes the key plus a new password entered twice. Both expose error
 * text and a busy flag, and every command is passed in by the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>View‑model of the startup unlock screen.</summary>
public sealed partial class UnlockViewModel : ObservableObject
{
    public UnlockViewModel(
        IAsyncRelayCommand unlockCommand,
        IAsyncRelayCommand forgotCommand)
    {
        UnlockCommand = unlockCommand;
        ForgotCommand = forgotCommand;
    }

    public IAsyncRelayCommand UnlockCommand { get; }
    public IAsyncRelayCommand ForgotCommand { get; }

    [ObservableProperty] private string? _password;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
}

/// <summary>View‑model of the recovery‑key reset screen.</summary>
public sealed partial class RecoverWithKeyViewModel : ObservableObject
{
    public RecoverWithKeyViewModel(IAsyncRelayCommand recoverCommand)
    {
        RecoverCommand = recoverCommand;
    }

    public IAsyncRelayCommand RecoverCommand { get; }

    /// <summary>
    /// RecoveryKey, NewPassword and ConfirmPassword all start null until the view writes input into
    /// them.
    /// </summary>
    [ObservableProperty] private string? _recoveryKey;
    [ObservableProperty] private string? _newPassword;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
}
