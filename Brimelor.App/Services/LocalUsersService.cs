using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IUsersService"/> over the open database. Managing the workforce
/// requires <see cref="Permission.ManageUsers"/>; each operation re-checks that,
/// so no caller depends on a view hiding the screen. Every operation runs
/// through the gate.
/// </summary>
public sealed class LocalUsersService : IUsersService
{
    private readonly DatabaseGate _gate;
    private readonly UserSession _session;

    public LocalUsersService(DatabaseGate gate, UserSession session)
    {
        // Null arguments fail at construction, not on the first call.
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Task<IReadOnlyList<UserAccount>> ListAsync()
    {
        // The workforce roster carries every login, so it is reserved the same way
        // the mutators are.
        AccessPolicy.Require(_session.Role, Permission.ManageUsers);
        return _gate.RunAsync(db => db.Users.List(_session));
    }

    public Task CreateUserAsync(string login, string displayName, UserRole role, string? password)
    {
        // Every mutator checks before queuing, and the check throws from the call itself, so a
        // denied request never reaches the database.
        AccessPolicy.Require(_session.Role, Permission.ManageUsers);
        // Login, display name and password are passed on unchecked here; validation is left to the
        // data layer.
        return _gate.RunAsync(db => db.Users.CreateUser(_session, login, displayName, role, password));
    }

    public Task ChangeRoleAsync(long userId, UserRole role)
    {
        AccessPolicy.Require(_session.Role, Permission.ManageUsers);
        return _gate.RunAsync(db => db.Users.ChangeRole(_session, userId, role));
    }

    public Task SetActiveAsync(long userId, bool isActive)
    {
        AccessPolicy.Require(_session.Role, Permission.ManageUsers);
        return _gate.RunAsync(db => db.Users.SetActive(_session, userId, isActive));
    }

    public Task ResetPasswordAsync(long userId, string? newPassword)
    {
        AccessPolicy.Require(_session.Role, Permission.ManageUsers);
        return _gate.RunAsync(db => db.Users.ResetPassword(_session, userId, newPassword));
    }
}
