/*
 * Holds the state of a six-box one-time-code screen, while the confirm, resend and change-email
 * commands come from the caller. Setting Code rebuilds Boxes and raises its change by hand, since
 * Boxes has no generated notification. ResendSeconds drives the resend label, CanResend and the
 * resend command's can-execute state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;
using Brimelor.Devices;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class VerifyCodeViewModel : ObservableObject
{
    public string Dot { get; } = "·";

    public VerifyCodeViewModel(IAsyncRelayCommand confirmCommand, IAsyncRelayCommand resendCommand, IAsyncRelayCommand changeEmailCommand)
    {
        ConfirmCommand = confirmCommand;
        ResendCommand = resendCommand;
        ChangeEmailCommand = changeEmailCommand;
    }

    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string? _code;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResend)), NotifyPropertyChangedFor(nameof(ResendLabel)), NotifyCanExecuteChangedFor(nameof(ResendCommand))] private int _resendSeconds;
    public IAsyncRelayCommand ConfirmCommand { get; }
    public IAsyncRelayCommand ResendCommand { get; }
    public IAsyncRelayCommand ChangeEmailCommand { get; }
    public bool CanResend => ResendSeconds == 0;
    /// <summary>
    /// For example, 7 seconds gives the countdown suffix "0:07".
    /// </summary>
    public string ResendLabel => ResendSeconds <= 0 ? "أعد الإرسال" : $"أعد الإرسال بعد 0:{ResendSeconds:D2}";
    public IReadOnlyList<OtpBox> Boxes { get; private set; } = CreateBoxes(string.Empty);

    partial void OnCodeChanged(string? value)
    {
        Boxes = CreateBoxes(value ?? string.Empty);
        OnPropertyChanged(nameof(Boxes));
    }

    private static IReadOnlyList<OtpBox> CreateBoxes(string text)
    {
        // Every filled box plus the next empty one is active, so "12" marks boxes 0 to 2. Length
        // is capped at index 5, so six or more characters mark all six boxes active, and
        // characters past the sixth are not shown.
        var active = Math.Min(text.Length, 5);
        return Enumerable.Range(0, 6).Select(index => new OtpBox(index < text.Length ? text[index].ToString() : string.Empty, index <= active)).ToArray();
    }
}
public sealed record OtpBox(string Digit, bool IsActive);
