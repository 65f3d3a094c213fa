/*
 * Loads the store's settings into editable fields, lets the user change the texts and pick three
 * images, and writes all of them back in one update. LoadAsync fills the observable fields from
 * the settings service, SaveAsync builds a StoreSettings from those same fields and sends it, and
 * each pick command replaces one image field through the injected picker. Editing rights come from
 * the current user's ManageStoreSettings permission: with no user, CanEdit is false, so saving is
 * disabled and an error shows from construction. Load and save both toggle IsBusy and turn any
 * exception into Error text.
 */
using System;
using System.Threading.Tasks;
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// Store settings for the seller's own store — a save-in-place form.
/// Images are chosen through the supplied image picker, which returns the picked bytes.
/// </summary>
public sealed partial class StoreSettingsViewModel : ObservableObject, IScreenLoad
{
    private readonly IStoreSettingsService _settings;
    private readonly CurrentUser? _currentUser;
    private readonly Func<string, Task<byte[]?>>? _imagePicker;

    [ObservableProperty]
    private string? _nameText;

    [ObservableProperty]
    private string? _phoneText;

    [ObservableProperty]
    private string? _footerText;

    [ObservableProperty]
    private byte[]? _logoPng;

    [ObservableProperty]
    private byte[]? _stampPng;

    [ObservableProperty]
    private byte[]? _signaturePng;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    public StoreSettingsViewModel(IStoreSettingsService settings, CurrentUser? currentUser = null,
        Func<string, Task<byte[]?>>? imagePicker = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _currentUser = currentUser;
        _imagePicker = imagePicker;
        // CanExecute reads CanEdit, which depends only on the user fixed at construction, so the
        // save command stays enabled or disabled for the view model's whole life.
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanEdit);
        PickLogoCommand = new AsyncRelayCommand(() => PickImageAsync("logo"));
        PickStampCommand = new AsyncRelayCommand(() => PickImageAsync("stamp"));
        PickSignatureCommand = new AsyncRelayCommand(() => PickImageAsync("signature"));
        if (!CanEdit)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
        }
    }

    public bool CanEdit => _currentUser?.Allows(Permission.ManageStoreSettings) ?? false;

    public bool IsReadOnly => !CanEdit;

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand PickLogoCommand { get; }

    public IAsyncRelayCommand PickStampCommand { get; }

    public IAsyncRelayCommand PickSignatureCommand { get; }

    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            // A user without permission keeps the message set in the constructor.
            Error = CanEdit ? null : Strings.PermissionDenied;
            var current = await _settings.GetAsync();
            // A null result from the service clears every field instead of keeping earlier values.
            NameText = current?.ShopName;
            PhoneText = current?.ShopPhone;
            FooterText = current?.Footer;
            LogoPng = current?.LogoPng;
            StampPng = current?.StampPng;
            SignaturePng = current?.SignaturePng;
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

    private async Task SaveAsync()
    {
        // The permission is checked again here because executing the command does not itself
        // consult CanEdit.
        if (!CanEdit)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }
        IsBusy = true;
        try
        {
            Error = null;
            // An unset name is sent as an empty string, while phone, footer and the three images
            // are sent as null when unset.
            var settings = new StoreSettings(
                NameText ?? string.Empty,
                PhoneText,
                FooterText,
                LogoPng,
                StampPng,
                SignaturePng);
            await _settings.UpdateAsync(settings);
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

    private async Task PickImageAsync(string which)
    {
        if (_imagePicker is null)
        {
            Error = "لا يمكن إتمام هذه العملية الآن";
            return;
        }
        // The same key is passed to the picker and matched by the switch below, so each command
        // fills only its own image field.
        var bytes = await _imagePicker(which);
        if (bytes is null)
        {
            return; // user cancelled the dialog
        }
        // Only the three constructor commands call this, each with one of the keys handled here.
        switch (which)
        {
            case "logo":
                LogoPng = bytes;
                break;
            case "stamp":
                StampPng = bytes;
                break;
            case "signature":
                SignaturePng = bytes;
                break;
        }
    }
}
