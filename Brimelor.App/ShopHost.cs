using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App;

/// <summary>Whether the opened database already holds any users.</summary>
public sealed record BootOutcome(bool HasUsers);

/// <summary>The result of one activation attempt and the message to show for it.</summary>
public sealed record ActivationOutcome(ActivationState State, string? Message);

/// <summary>
/// The application's implementation of <see cref="IShopHost"/>: activation, creating,
/// unlocking and recovering the shop database, and signing out.
/// </summary>
public sealed class ShopHost : IShopHost, IDisposable
{
    private readonly AppPaths _paths;
    private readonly IMachineIdentity _machine;
    private readonly ActivationClient _activation;
    private readonly TimeProvider _clock;
    private readonly LocalHostState _state;
    private readonly Argon2Parameters? _newDatabaseKdf;

    private DatabaseGate? _gate;
    private BrimelorDatabase? _database;

    internal ShopHost(
        AppPaths paths,
        IMachineIdentity machine,
        ActivationClient activation,
        TimeProvider clock,
        LocalHostState state,
        Argon2Parameters? newDatabaseKdf = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _newDatabaseKdf = newDatabaseKdf;
    }

    /// <inheritdoc />
    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // The fingerprint is recomputed from the machine GUID on every call, so the status always
        // refers to this device.
        string fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
        return Task.FromResult(LicenseStore.Status(_paths.DatabasePath, fingerprint, _clock.GetUtcNow()));
    }

    /// <inheritdoc />
    public async Task<ActivationOutcome> ActivateAsync(string activationCode, CancellationToken cancellationToken)
    {
        // A null code is treated as empty. Surrounding whitespace is trimmed so that a pasted code
        // with stray spaces is still accepted.
        string code = (activationCode ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            return new ActivationOutcome(ActivationState.Failed, "أدخل رمز التفعيل");
        }

        string fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
        ActivationResult result = await _activation.ActivateAsync(code, fingerprint, cancellationToken);
        if (!result.Succeeded)
        {
            // Failure reasons from the service are shown as-is, with a generic line for
            // failures that carry no reason of their own.
            string message = result.ErrorMessage ?? "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
            return new ActivationOutcome(ActivationState.Failed, message);
        }

        try
        {
            // A successful result is taken to carry license content.
            LicenseStore.Install(_paths.DatabasePath, result.LicenseContent!);
        }
        catch (InvalidDataException)
        {
            // A license that fails verification is not stored; ask for a retry.
            return new ActivationOutcome(ActivationState.Failed, "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى");
        }

        // The status is read back after installing. A license the service returned can still be
        // expired or bound to another device, and only Active counts as activated.
        LicenseStatus status = LicenseStore.Status(_paths.DatabasePath, fingerprint, _clock.GetUtcNow());
        return status switch
        {
            LicenseStatus.Expired => new ActivationOutcome(ActivationState.Expired, "انتهت صلاحية هذا الترخيص؛ تواصل مع الدعم"),
            LicenseStatus.DeviceMismatch => new ActivationOutcome(ActivationState.DeviceMismatch, "هذا الترخيص لجهاز آخر؛ فعّل هذا الجهاز أولًا"),
            LicenseStatus.Activated => new ActivationOutcome(ActivationState.Activated, null),
            _ => new ActivationOutcome(ActivationState.Failed, "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى"),
        };
    }

    /// <inheritdoc />
    public Task<string> CreateDatabaseAsync(string password)
    {
        // Open replaces any database already open and signs out. The recovery key is handed back
        // only here, at creation.
        CreatedDatabase created = DatabaseFiles.Create(_paths.DatabasePath, password, _newDatabaseKdf);
        Open(created.Database);
        return Task.FromResult(created.RecoveryKey);
    }

    /// <inheritdoc />
    public async Task<BootOutcome> UnlockAsync(string password)
    {
        BrimelorDatabase database = DatabaseFiles.OpenWithPassword(_paths.DatabasePath, password);
        Open(database);
        // Open runs first, so this query goes through the gate that Open just gave to the state.
        return new BootOutcome(await _state.Gate.RunAsync(db => db.Users.HasUsers()));
    }

    /// <inheritdoc />
    public async Task<BootOutcome> RecoverAsync(string recoveryKey, string newPassword)
    {
        BrimelorDatabase database = DatabaseFiles.OpenWithRecoveryKey(_paths.DatabasePath, recoveryKey);
        // The new password is set on the recovered database before it is opened for use; if that
        // fails, the recovered database is closed again.
        try
        {
            database.SetPassword(newPassword);
        }
        catch
        {
            database.Dispose();
            throw;
        }
        Open(database);
        return new BootOutcome(await _state.Gate.RunAsync(db => db.Users.HasUsers()));
    }

    /// <inheritdoc />
    public void ReturnToSignIn() => _state.SignOut();

    /// <summary>
    /// Either field may be null, so this is harmless when nothing was ever opened.
    /// </summary>
    public void Dispose()
    {
        _gate?.Dispose();
        _database?.Dispose();
    }

    /// <summary>
    /// Point the app at a different database and land signed out.
    /// </summary>
    private void Open(BrimelorDatabase database)
    {
        // The previous database and gate are disposed before being replaced. The sign-out at the
        // end means no session carries over into the newly opened database.
        _database?.Dispose();
        _gate?.Dispose();
        _database = database;
        var gate = new DatabaseGate(database);
        _gate = gate;
        _state.Open(gate);
        _state.SignOut();
    }
}
