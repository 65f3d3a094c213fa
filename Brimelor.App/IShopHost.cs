using Brimelor.Core;

namespace Brimelor.App;

/// <summary>How one activation attempt ended.</summary>
public enum ActivationState
{
    Activated,
    Failed,
    Expired,
    DeviceMismatch,
}

/// <summary>
/// A shop run without the window: this device's licence, activation, and the shop file's create,
/// unlock, recover and return-to-sign-in steps.
/// </summary>
public interface IShopHost
{
    Task<LicenseStatus> GetLicenseStatusAsync();

    Task<ActivationOutcome> ActivateAsync(string activationCode, CancellationToken cancellationToken);

    /// <returns>The recovery key, handed out only here.</returns>
    Task<string> CreateDatabaseAsync(string password);

    Task<BootOutcome> UnlockAsync(string password);

    Task<BootOutcome> RecoverAsync(string recoveryKey, string newPassword);

    void ReturnToSignIn();
}
