using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IAuthService"/> over the local single-file store.
/// </summary>
/// <remarks>
/// In the local editions a single operator signs in and out on the same machine, so the
/// session is a lifetime-long <see cref="UserSession"/> resolved at startup.
/// <para>
/// Given host state, the sign-in seams (<see cref="SignInAsync"/>,
/// <see cref="CreateFirstManagerAsync"/>, <see cref="SignOutAsync"/>) replace that state
/// under the gate and <see cref="Current"/> reports it. Without host state, they run
/// against the fixed session and carry no state.
/// </para>
/// </remarks>
public sealed class LocalAuthService : IAuthService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;
    private readonly LocalHostState? _state;

    /// <summary>
    /// Runs the seams against the single local file, which is already open by the time
    /// the editor starts.
    /// </summary>
    /// <param name="gate">The serialization gate around the local database.</param>
    /// <param name="session">The signed-in operator.</param>
    /// <exception cref="ArgumentNullException"><paramref name="gate"/> or <paramref name="session"/> is <see langword="null"/>.</exception>
    public LocalAuthService(DatabaseGate gate, UserSession session)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    /// Runs the seams against mutable host state.
    /// </summary>
    internal LocalAuthService(LocalHostState state)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
    }

    /// <summary>
    /// With host state, every call reads the gate and session afresh. Without it, the values fixed
    /// at construction are used.
    /// </summary>
    private DatabaseGate Gate => _state?.Gate ?? _gate;

    /// <summary>
    /// With host state and nobody signed in, this throws InvalidOperationException.
    /// </summary>
    private UserSession Session => _state?.Session ?? _session;

    /// <inheritdoc/>
    public CurrentUser? Current => _state is null
        ? ToCurrent(_session)
        : _state.HasSession ? ToCurrent(_state.Session) : null;

    /// <inheritdoc/>
    public Task<CurrentUser> SignInAsync(string login, string password) => Gate.RunAsync(db =>
    {
        // Host state changes only after the database accepts the credentials. A failed sign-in
        // leaves the previous session in place.
        var session = db.Users.SignIn(login, password);
        _state?.SignIn(session);
        return ToCurrent(session);
    });

    /// <inheritdoc/>
    public Task<CurrentUser> CreateFirstManagerAsync(string login, string displayName, string password) => Gate.RunAsync(db =>
    {
        var session = db.Users.CreateFirstManager(login, displayName, password);
        _state?.SignIn(session);
        return ToCurrent(session);
    });

    /// <inheritdoc/>
    public Task SignOutAsync() => Gate.RunAsync(db =>
    {
        // The database records the sign-out before the local state is cleared. If that call
        // throws, the operator stays signed in.
        db.Users.SignOut(Session);
        _state?.SignOut();
        // The value is there only because RunAsync expects a result.
        return true;
    });

    /// <inheritdoc/>
    public Task ChangeOwnPasswordAsync(string currentPassword, string newPassword) =>
        Gate.RunAsync(db => db.Users.ChangeOwnPassword(Session, currentPassword, newPassword));

    /// <inheritdoc/>
    public Task ChangeShopPasswordAsync(string newPassword)
    {
        // This is checked before the gate turn, against the session at call time.
        AccessPolicy.Require(Session.Role, Permission.ManageUsers);
        return Gate.RunAsync(db => db.SetPassword(newPassword));
    }

    private static CurrentUser ToCurrent(UserSession session) =>
        new(session.UserId, session.Login, session.DisplayName, session.Role);
}
