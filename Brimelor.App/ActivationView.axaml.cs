/*
 * Code-behind for the activation view: its copy handler puts the view model's device fingerprint
 * on the clipboard and reports the result through the view model's status text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Brimelor.App;

public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
    }

    private async void OnCopyFingerprint(object? sender, RoutedEventArgs e)
    {
        // Does nothing when there is no view model or no fingerprint.
        if (DataContext is not ActivationViewModel vm || string.IsNullOrEmpty(vm.DeviceFingerprint)) return;
        vm.StatusText = await ClipboardText.CopyAsync(this, vm.DeviceFingerprint)
            ? "نُسخت البصمة؛ الصقها حيث تريد"
            : "تعذّر النسخ؛ حدّد البصمة بالفأرة ثم انسخها";
    }
}
