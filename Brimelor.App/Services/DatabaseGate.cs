using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// The one way the program reaches the open shop file: each call runs off the UI thread, one at a
/// time, since the file has a single connection. Disposing waits for the running call, then closes
/// the file.
/// </summary>
public sealed class DatabaseGate : IDisposable
{
    private readonly BrimelorDatabase _database;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private bool _disposed;

    public DatabaseGate(BrimelorDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public async Task<T> RunAsync<T>(Func<BrimelorDatabase, T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        await _turn.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await Task.Run(() => work(_database)).ConfigureAwait(false);
        }
        finally
        {
            _turn.Release();
        }
    }

    public Task RunAsync(Action<BrimelorDatabase> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return RunAsync(database =>
        {
            work(database);
            return true;
        });
    }

    public void Dispose()
    {
        _turn.Wait();
        try
        {
            _disposed = true;
            _database.Dispose();
        }
        finally
        {
            _turn.Release();
        }
    }
}
