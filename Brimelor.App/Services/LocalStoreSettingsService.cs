using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IStoreSettingsService"/> over the open database. Saving carries the
/// signed-in session. Both operations run through the gate.
/// </summary>
public sealed class LocalStoreSettingsService : IStoreSettingsService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;

    public LocalStoreSettingsService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Null when nothing has been saved yet; printing then falls back to empty shop details.
    /// </summary>
    public Task<StoreSettings?> GetAsync() =>
        _gate.RunAsync(db => db.StoreSettings.Get());

    /// <summary>
    /// The write carries the signed-in session, and the settings returned come from the same gate
    /// run.
    /// </summary>
    public Task<StoreSettings> UpdateAsync(StoreSettings settings) =>
        _gate.RunAsync(db => db.StoreSettings.Update(_session, settings));
}
