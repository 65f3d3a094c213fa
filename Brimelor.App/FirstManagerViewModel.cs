/*
 * Defines three screen view-models that only hold state. The first-manager and sign-in view-models
 * each take one command from the caller and expose input, error and busy properties that raise
 * change notifications. The broken-database view-model declares no members. Because every command
 * is passed in ready-made, none of these classes contains validation or sign-in logic.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>View‑model of the first‑manager creation screen.</summary>
public sealed partial class FirstManagerViewModel : ObservableObject
{
    public FirstManagerViewModel(IAsyncRelayCommand createCommand)
    {
        CreateCommand = createCommand;
    }

    public IAsyncRelayCommand CreateCommand { get; }

    [ObservableProperty] private string? _login;
    [ObservableProperty] private string? _displayName;
    [ObservableProperty] private string? _password;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _error;
    /// <summary>
    /// Nothing in this class ties IsBusy to the command's ability to execute, so any such link has
    /// to come from the command or the view.
    /// </summary>
    [ObservableProperty] private bool _isBusy;
}

/// <summary>View‑model of the normal sign‑in screen.</summary>
public sealed partial class SignInViewModel : ObservableObject
{
    public SignInViewModel(IAsyncRelayCommand signInCommand)
    {
        SignInCommand = signInCommand;
    }

    public IAsyncRelayCommand SignInCommand { get; }

    [ObservableProperty] private string? _login;
    [ObservableProperty] private string? _password;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
}

/// <summary>
/// View‑model of the broken‑database screen.
/// </summary>
public sealed class BrokenDatabaseViewModel : ObservableObject
{
}
