using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Brimelor.App.Services;

namespace Brimelor.App;

/// <summary>ViewModel of the settings/update section: shows the current version and
/// drives check and download. The shutdown into apply stays in the shell, wired to
/// <see cref="UpdateReady"/>.</summary>
public sealed partial class UpdateViewModel : ObservableObject
{
    private readonly IUpdateService _service;

    [ObservableProperty]
    private string? _statusText;

    [ObservableProperty]
    private bool _hasReadyUpdate;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    public UpdateViewModel(IUpdateService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // Read once here; the text does not change after a download.
        CurrentVersionText = service.CurrentVersion.ToString();
        CheckNowCommand = new AsyncRelayCommand(CheckNowAsync);
    }

    public string CurrentVersionText { get; }

    public IAsyncRelayCommand CheckNowCommand { get; }

    /// <summary>The downloaded update, once ready; drives the apply-and-restart step.</summary>
    public UpdateCheckResult? LastReady { get; private set; }

    /// <summary>Raised when an update is downloaded and ready to apply.</summary>
    public event EventHandler? UpdateReady;

    private async Task CheckNowAsync()
    {
        IsBusy = true;
        try
        {
            Error = null;
            // Cleared before the call so a failed or not-ready check never leaves the flag from an
            // earlier run showing.
            HasReadyUpdate = false;
            // Passes CancellationToken.None, so a check once started cannot be cancelled from this
            // screen.
            UpdateCheckResult result = await _service.CheckAndDownloadAsync(CancellationToken.None);
            StatusText = result.Message;
            HasReadyUpdate = result.Outcome == UpdateOutcome.Ready;
            if (HasReadyUpdate)
            {
                // Stored before raising UpdateReady so handlers can read the downloaded result
                // from LastReady.
                LastReady = result;
                UpdateReady?.Invoke(this, EventArgs.Empty);
            }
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
}
