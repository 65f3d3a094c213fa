using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>
/// One signed-in user on one open database. Compared by reference: the database keeps the open
/// sessions in a set, and only those pass.
/// </summary>
public sealed class UserSession
{
    internal UserSession(BrimelorDatabase database, long userId, string login, string displayName,
        UserRole role, DateTimeOffset signedInAtUtc)
    {
        Database = database;
        UserId = userId;
        Login = login;
        DisplayName = displayName;
        Role = role;
        SignedInAtUtc = signedInAtUtc;
    }

    internal BrimelorDatabase Database { get; }

    public long UserId { get; }

    public string Login { get; }

    public string DisplayName { get; }

    public UserRole Role { get; }

    public DateTimeOffset SignedInAtUtc { get; }
}
