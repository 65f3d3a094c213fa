using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>شاشة انتظار تأكيد الاشتراك: تظهر ما دام الاشتراك غير مؤكَّد بعد، وتبيّن
/// حال البيع على الجهاز حتى التأكيد: فترة تجربة جارية أم توقّف كامل.</summary>
public sealed partial class PendingViewModel : ObservableObject
{
    public PendingViewModel(IAsyncRelayCommand backCommand)
    {
        BackCommand = backCommand;
    }

    /// <summary>فصل بنقطة وسطى بين حقول الرأس.</summary>
    public string Dot { get; } = "·";

    public IAsyncRelayCommand BackCommand { get; }

    /// <summary>
    /// TrialNoteText and CanGoBack are derived from this field, so each needs its notify attribute
    /// to refresh in the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrialNoteText))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    private bool _isTrialActive;

    [ObservableProperty]
    private string? _planLabel;

    [ObservableProperty]
    private string? _reference;

    [ObservableProperty]
    private string? _amountText;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    public string TrialNoteText => IsTrialActive
        ? "يمكنك متابعة البيع الآن، ففترة التجربة مستمرة حتى التأكيد."
        : "البيع متوقف حتى تأكيد الاشتراك. يتفعّل البرنامج هنا وحده فور التأكيد.";

    /// <summary>
    /// Leaving is allowed only while the trial still permits selling; otherwise the screen stays
    /// until confirmation.
    /// </summary>
    public bool CanGoBack => IsTrialActive;
}
