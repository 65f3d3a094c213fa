/*
 * Holds the sign-up screen's state, which is the email, an error and a busy flag. The three
 * actions are supplied by the caller and only exposed here.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class SignupViewModel : ObservableObject
{
    /// <summary>
    /// These are fixed labels for the screen's four numbered steps.
    /// </summary>
    public IReadOnlyList<string> StepNumbers { get; } = new[] { "1", "2", "3", "4" };

    public SignupViewModel(
        IAsyncRelayCommand sendEmailCommand,
        IAsyncRelayCommand googleCommand,
        IAsyncRelayCommand openActivationCommand)
    {
        SendEmailCommand = sendEmailCommand;
        GoogleCommand = googleCommand;
        OpenActivationCommand = openActivationCommand;
    }

    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;

    public IAsyncRelayCommand SendEmailCommand { get; }

    public IAsyncRelayCommand GoogleCommand { get; }

    /// <summary>
    /// This is read from GoogleAuth on each access rather than stored.
    /// </summary>
    public bool IsGoogleConfigured => GoogleAuth.IsConfigured;

    public IAsyncRelayCommand OpenActivationCommand { get; }
}
