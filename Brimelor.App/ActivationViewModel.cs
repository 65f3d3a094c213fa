/*
 * Holds the bindable inputs, status text and error of the activation step, while the command
 * passed to the constructor does the actual work.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// View‑model of the Desktop activation step.
/// </summary>
public sealed partial class ActivationViewModel : ObservableObject
{
    public ActivationViewModel(IAsyncRelayCommand activateCommand)
    {
        ActivateCommand = activateCommand;
    }

    public IAsyncRelayCommand ActivateCommand { get; }

    /// <summary>
    /// The toolkit generates a public property that raises change notifications, such as
    /// ActivationCode, from each of these fields.
    /// </summary>
    [ObservableProperty] private string? _activationCode;
    [ObservableProperty] private string? _deviceFingerprint;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _statusText;
    [ObservableProperty] private bool _isBusy;
}
