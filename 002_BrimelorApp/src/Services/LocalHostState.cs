using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// Mutable current-user cell of the local-file backend.
/// </summary>
/// <remarks>
/// Interactive sign-in replaces the value guarded by the gate; services take a
/// per-call snapshot.
/// </remarks>
public sealed class LocalHostState
{
    /// <summary>
    /// Private lock object for the session cell only. It is separate from the database gate, so
    /// reading the session never waits on a database call.
    /// </summary>
    private readonly object _gate = new();
    private UserSession? _session;

    /// <summary>The serialization gate around the local database.</summary>
    public DatabaseGate Gate { get; }

    /// <summary>Whether anyone is signed in.</summary>
    public bool HasSession
    {
        // Each read takes the lock, so callers always see a session that was fully replaced or
        // fully dropped.
        get { lock (_gate) return _session is not null; }
    }

    /// <summary>
    /// The signed-in session.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nobody is signed in.</exception>
    public UserSession Session
    {
        get
        {
            // Callers that may run signed out should test HasSession first.
            lock (_gate) return _session ?? throw new InvalidOperationException("Nobody is signed in on this editor.");
        }
    }

    /// <summary>Replaces the signed-in session.</summary>
    public void SignIn(UserSession session)
    {
        lock (_gate) _session = session;
    }

    /// <summary>Drops the signed-in session.</summary>
    public void SignOut()
    {
        lock (_gate) _session = null;
    }
}
