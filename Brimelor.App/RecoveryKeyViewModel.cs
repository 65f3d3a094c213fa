/*
 * Holds the recovery-key text for display and an acknowledgement flag that controls whether the
 * continue command can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// View‑model of the one‑time recovery‑key acknowledgement screen.
/// </summary>
public sealed partial class RecoveryKeyViewModel : ObservableObject
{
    public RecoveryKeyViewModel(IAsyncRelayCommand continueCommand)
    {
        ContinueCommand = continueCommand;
    }

    public IAsyncRelayCommand ContinueCommand { get; }

    /// <summary>
    /// Whenever Confirmed changes, the toolkit calls NotifyCanExecuteChanged on ContinueCommand, so
    /// bound controls check again whether it may execute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _confirmed;

    [ObservableProperty] private string _keyGroups = string.Empty;
}
