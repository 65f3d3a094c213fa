using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class StoreNameViewModel : ObservableObject
{
    /// <summary>
    /// The start action comes from the caller, so this model only holds the form fields and busy or
    /// error state that the action reads.
    /// </summary>
    public StoreNameViewModel(IAsyncRelayCommand startCommand)
    {
        StartCommand = startCommand;
    }

    public IAsyncRelayCommand StartCommand { get; }

    [ObservableProperty]
    private string? _storeName;

    [ObservableProperty]
    private string? _city;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    // Anonymous usage data is on by default, but the seller may opt out here.
    [ObservableProperty]
    private bool _allowAnonymousUsage = true;
}
