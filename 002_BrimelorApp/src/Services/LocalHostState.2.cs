using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// The live state of one serving host's local services: its open database and the
/// operator's session, each of which can come and go while a host is still serving.
///
/// The services built on it read the current values, so one built before a
/// session existed serves the next sign-in.
/// </summary>
internal sealed class LocalHostState
{
    /// <summary>
    /// Both start empty, because a host may serve before the database opens and before anyone signs
    /// in.
    /// </summary>
    private DatabaseGate? _gate;
    private UserSession? _session;

    /// <summary>The open database's gate; <see cref="InvalidOperationException"/> while none is open yet.</summary>
    public DatabaseGate Gate =>
        _gate ?? throw new InvalidOperationException("The database is not open.");

    /// <summary>The signed-in session; <see cref="InvalidOperationException"/> while no one has signed in.</summary>
    public UserSession Session =>
        _session ?? throw new InvalidOperationException("No signed-in session.");

    /// <summary>
    /// Lets a caller test for a session without catching the exception Session throws.
    /// </summary>
    public bool HasSession => _session is not null;

    /// <summary>Ends the session: the services fail again rather than serving the signed-out operator's data.</summary>
    public void SignOut() => _session = null;

    public void Open(DatabaseGate gate)
    {
        ArgumentNullException.ThrowIfNull(gate);
        // Opening again replaces the gate for every service built on this state.
        _gate = gate;
    }

    public void SignIn(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Signing in again replaces the session without a sign-out in between.
        _session = session;
    }
}
