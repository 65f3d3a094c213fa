/*
 * Carries the password pair, the error text and the busy flag for database creation, and the
 * command passed to the constructor performs the creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// View‑model of the database‑creation screen.
/// </summary>
public sealed partial class CreateDatabaseViewModel : ObservableObject
{
    public CreateDatabaseViewModel(IAsyncRelayCommand createCommand)
    {
        CreateCommand = createCommand;
    }

    /// <summary>
    /// The command is supplied from outside, so this class holds no creation logic of its own.
    /// </summary>
    public IAsyncRelayCommand CreateCommand { get; }

    [ObservableProperty] private string? _password;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
}
