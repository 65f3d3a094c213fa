using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// The live state of one serving host's local services: its open database and the
/// operator's session, each of which can come and go while a host is still serving.
///
/// The services built on it read the current values, so one built before a
/// session existed serves the next sign-in.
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

    /// <summary>
    /// Both start empty, because a host may serve before the database opens and before anyone signs
    /// in.
    /// </summary>
    private DatabaseGate? _databaseGate;
    private UserSession? _session;

    /// <summary>The open database's gate; <see cref="InvalidOperationException"/> while none is open yet.</summary>
    public DatabaseGate Gate
    {
        get { lock (_gate) return _databaseGate ?? throw new InvalidOperationException("The database is not open."); }
    }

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

    public void Open(DatabaseGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        // Opening again replaces the gate for every service built on this state.
        lock (_gate) _databaseGate = gate;
    }

    /// <summary>Replaces the signed-in session.</summary>
    public void SignIn(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Signing in again replaces the session without a sign-out in between.
        lock (_gate) _session = session;
    }

    /// <summary>Ends the session: the services fail again rather than serving the signed-out operator's data.</summary>
    public void SignOut()
    {
        lock (_gate) _session = null;
    }
}
