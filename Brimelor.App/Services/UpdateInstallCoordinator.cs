using Brimelor.App;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// Holds a verified <see cref="UpdateOutcome.Ready"/> result back from installing while a
/// sale is open, and installs it the first time it is safe.
/// <para>
/// "Ready" only ever means the package passed its integrity and signature checks — nothing
/// has touched the disk yet. This type is the single owner of the one call that changes
/// it: whoever triggered the install calls <see cref="TryInstall"/> and learns whether it
/// happened now or will happen later.
/// </para>
/// </summary>
public sealed class UpdateInstallCoordinator
{
    private readonly ISaleActivity _sales;
    private readonly IDisposable _database;
    private readonly IUpdateInstaller _installer;
    private readonly string _databasePath;
    private UpdateCheckResult? _pending;

    public UpdateInstallCoordinator(
        ISaleActivity sales, IDisposable database, IUpdateInstaller installer, string databasePath)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));

        // This subscription is removed only after a successful install.
        _sales.SaleClosed += OnSaleClosed;
    }

    /// <summary>An update is verified and waiting for the current sale to end.</summary>
    public bool IsPending => _pending is not null;

    /// <summary>
    /// Installation has already been applied — any further check must leave it alone.
    /// </summary>
    public bool IsInstalled { get; private set; }

    /// <summary>The failure of an install that was deferred until a sale closed.</summary>
    public Exception? DeferredFailure { get; private set; }

    /// <summary>Raised once the update has been applied.</summary>
    public event EventHandler? Installed;

    /// <summary>
    /// Apply now when no sale is open, otherwise remember it and wait — once the sale ends
    /// the update installs with no further input.
    /// </summary>
    /// <returns><c>true</c> if it installed during this call; <c>false</c> if it is waiting.</returns>
    public bool TryInstall(UpdateCheckResult ready)
    {
        ArgumentNullException.ThrowIfNull(ready);
        // Validation comes before the IsInstalled check, so a malformed result throws even after
        // an install.
        if (ready.Outcome != UpdateOutcome.Ready || ready.Manifest is null || string.IsNullOrEmpty(ready.PackagePath))
        {
            throw new ArgumentException(
                "Only a Ready update result can be installed.", nameof(ready));
        }

        if (IsInstalled)
        {
            // Calls after an install report success without applying anything again.
            return true;
        }

        if (_sales.HasOpenSale)
        {
            // Deferred without touching anything: the install runs from the
            // already-verified result later.
            _pending = ready;
            return false;
        }

        _pending = null;
        // On this path a failed install propagates to the caller. Only the deferred path stores it
        // in DeferredFailure.
        Install(ready);
        return true;
    }

    private void OnSaleClosed(object? sender, EventArgs e)
    {
        UpdateCheckResult? ready = _pending;
        if (ready is null || IsInstalled)
        {
            return;
        }

        // A sale that is still open means nothing actually closed.
        if (_sales.HasOpenSale)
        {
            return;
        }

        // Pending is cleared before installing, so a failed install is not retried on the next
        // close.
        _pending = null;
        try
        {
            Install(ready);
        }
        catch (Exception ex)
        {
            // This runs inside a close handler; keep the failure for the caller to surface.
            DeferredFailure = ex;
        }
    }

    /// <summary>
    /// The one place the downloaded package is applied, from this exact verified result.
    /// </summary>
    private void Install(UpdateCheckResult ready)
    {
        _installer.Apply(ready.PackagePath!, ready.Manifest!);
        // The installer replaces the program only once it has exited, so the shop file is released
        // after Apply accepted the package. These steps run only if Apply returns: if it refuses,
        // the file stays open, IsInstalled stays false and the update store is not cleared.
        _database.Dispose();
        UpdateStore.Clear(_databasePath);
        IsInstalled = true;
        // Once installed, later sale closes do nothing here.
        _sales.SaleClosed -= OnSaleClosed;
        Installed?.Invoke(this, EventArgs.Empty);
    }
}
