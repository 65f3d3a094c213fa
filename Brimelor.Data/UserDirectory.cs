using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// <para>
/// The user directory and its sessions -- the <c>users</c>
/// table, the password verifier it stores, and the signed-in sessions.
/// </para>
/// <para>
/// The rules themselves live in Brimelor.Core: policy in <see cref="AccessPolicy"/>, lockout
/// arithmetic in <see cref="SignInPolicy"/>, validation in <see cref="UserAccount"/> and
/// <see cref="UserPasswordPolicy"/>. This class stores what they compute and makes the one
/// decision they cannot settle alone -- all of it in a single
/// <see cref="LedgerTransaction.Write{T}"/>, so that deciding and storing cannot interleave
/// with a competing transaction.
/// </para>
/// <para>
/// Every authorisation is decided against the row in the same connection's transaction
/// rather than against <see cref="UserSession.Role"/>: the session's role is a copy taken
/// at sign-in and goes stale the moment a manager changes the account, so checking it would
/// leave a managerial action available to anyone who signed in before the demotion.
/// </para>
/// </summary>
public sealed class UserDirectory
{
    private const string InconsistentMessage =
        "A stored user account is not consistent; the database may be damaged.";

    /// <summary>Hashed against a sign-in of an unknown account, so that the two misses are not separable by their timing.</summary>
    private const string TimingFiller = "brimelor/sign-in/timing-filler";

    private const string AccountColumns =
        "id, login, display_name, role, is_active";
    private const string StoredColumns =
        "id, login, display_name, role, is_active, password_hash, password_salt, " +
        "kdf_memory_kib, kdf_iterations, kdf_parallelism, failed_attempts, locked_until_utc_ms";
    private const string ExistsSql = "SELECT EXISTS (SELECT 1 FROM users);";
    private const string SelectAccountsSql = "SELECT " + AccountColumns + " FROM users ORDER BY id;";
    private const string SelectAccountByIdSql =
        "SELECT " + AccountColumns + " FROM users WHERE id = $id;";
    private const string SelectStoredByIdSql = "SELECT " + StoredColumns + " FROM users WHERE id = $id;";
    private const string SelectStoredByLoginSql = "SELECT " + StoredColumns + " FROM users WHERE login = $login;";

    private const string InsertSql = """
        INSERT INTO users (login, display_name, role, is_active, password_hash, password_salt, kdf_memory_kib,
                           kdf_iterations, kdf_parallelism, failed_attempts, locked_until_utc_ms, created_at_utc_ms)
        VALUES ($login, $name, $role, 1, $hash, $salt, $memory, $iterations, $parallelism, 0, NULL, $createdAt)
        RETURNING id;
        """;
    private const string UpdateRoleSql = "UPDATE users SET role = $role WHERE id = $id;";
    private const string UpdateActiveSql = "UPDATE users SET is_active = $active WHERE id = $id;";
    private const string UpdateAttemptsSql =
        "UPDATE users SET failed_attempts = $failed, locked_until_utc_ms = $lockedUntil WHERE id = $id;";
    // The salt is replaced together with the hash: one salt must never serve two passwords.
    private const string UpdateSecretSql = """
        UPDATE users
        SET password_hash = $hash, password_salt = $salt, kdf_memory_kib = $memory, kdf_iterations = $iterations,
            kdf_parallelism = $parallelism
        WHERE id = $id;
        """;

    private readonly BrimelorDatabase _database;

    /// <summary>Reached through <see cref="BrimelorDatabase.Users"/>.</summary>
    internal UserDirectory(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>Whether the database has any user at all -- i.e. whether first-run manager creation is due.</summary>
    public bool HasUsers()
    {
        using var command = _database.Connection.CreateCommand();
        command.CommandText = ExistsSql;
        // SELECT EXISTS yields an integer 0 or 1, which the provider returns as a long.
        return (long)command.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Creates the first manager of a database that has no user, and signs that manager in.
    /// </summary>
    /// <exception cref="InvalidOperationException">The database already has a user.</exception>
    /// <exception cref="ArgumentException">The login, the name or the password is not valid.</exception>
    public UserSession CreateFirstManager(string login, string displayName, string password)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentNullException.ThrowIfNull(password);
        RequireNotDisposed();
        // Login, name and password are checked before the transaction, so invalid input never
        // starts a write or costs a derivation.
        var normalizedLogin = UserLogin.Normalize(login);
        var normalizedName = UserAccount.NormalizeDisplayName(displayName);
        UserPasswordPolicy.Validate(password, normalizedLogin);

        var session =
            LedgerTransaction.Write(
                _database,
                connection =>
                {
                    // This check runs inside the same write transaction as the insert, so two
                    // first-run attempts cannot both find the table empty and both create a
                    // manager.
                    if (AnyUser(connection))
                        throw new InvalidOperationException(
                            "The first manager can be created only while there are no users.");
                    var now = _database.Clock.GetUtcNow();
                    var id = InsertUser(
                        connection,
                        normalizedLogin,
                        normalizedName,
                        UserRole.Manager,
                        password,
                        now
                    );
                    var account = new UserAccount(id, normalizedLogin, normalizedName, UserRole.Manager, true);
                    var entry = AuditLog.Append(
                        connection,
                        new AuditRequest(id, AuditAction.UserCreated, SubjectId: id, Amount: (long)UserRole.Manager),
                        now
                    );
                    // The session's sign-in time is taken from the audit entry, so the two always
                    // agree.
                    return NewSession(account, entry.AtUtc);
                }
            );
        // The session is registered only after the transaction has returned, so a creation that
        // failed leaves no open session behind.
        _database.OpenSession(session);
        return session;
    }

    /// <summary>
    /// Signs in with a login and a password, and opens a session for the account.
    /// </summary>
    /// <exception cref="InvalidCredentialsException">Unknown login, wrong password or inactive account.</exception>
    /// <exception cref="AccountLockedException">After too many failures, until the lock passes.</exception>
    public UserSession SignIn(string login, string password)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(password);
        RequireNotDisposed();
        // A login that cannot even be written down in the app names no account, so it is a
        // miss and not an error.
        var normalizedLogin = TryNormalizeLogin(login);
        var signedIn =
            LedgerTransaction.Write(
                _database,
                connection =>
                {
                    var now = _database.Clock.GetUtcNow();
                    var stored = normalizedLogin is not null ? FindStoredByLogin(connection, normalizedLogin) : null;
                    if (stored is null)
                    {
                        // An unknown login still pays for one derivation under the current
                        // parameters, so its response takes about as long as a wrong password for
                        // an account stored under those same parameters.
                        SpendDerivation(_database.UserKdf);
                        throw new InvalidCredentialsException();
                    }
                    // The lock is checked before any derivation, so a locked account costs no
                    // hashing. It is also checked before the active flag.
                    if (SignInPolicy.IsLocked(stored.LockedUntilUtc, now))
                        throw new AccountLockedException(stored.LockedUntilUtc!.Value);
                    if (!stored.Account.IsActive)
                    {
                        // The password is still tried, so that an inactive account is not a
                        // route to testing whether a password was right.
                        SpendDerivation(stored.Kdf);
                        throw new InvalidCredentialsException();
                    }
                    var id = stored.Account.Id;
                    if (!Matches(password, stored))
                    {
                        // ReadStored treats a stored count below 0 or at 5 or more as damage, so
                        // the count written back must stay between 0 and 4.
                        var failure = SignInPolicy.AfterFailure(stored.FailedAttempts, now);
                        UpdateAttempts(connection, id, failure.FailedAttempts, failure.LockedUntilUtc);
                        // Only the failure that sets a lock gets an audit entry; ordinary misses
                        // change just the counter.
                        if (failure.LockedUntilUtc is not null)
                            AuditLog.Append(
                                connection,
                                new AuditRequest(id, AuditAction.AccountLocked, SubjectId: id),
                                now
                            );
                        // Returning instead of throwing lets the write transaction finish with the
                        // new failure count, the lock and its audit entry stored. The credentials
                        // error is raised only after the transaction has completed.
                        return null;
                    }
                    // A successful sign-in clears both the counter and any expired lock.
                    UpdateAttempts(connection, id, 0, null);
                    var entry = AuditLog.Append(
                        connection,
                        new AuditRequest(id, AuditAction.SignedIn, SubjectId: id),
                        now
                    );
                    return NewSession(stored.Account, entry.AtUtc);
                }
            );
        // A null result here means a wrong password whose failure has already been recorded.
        if (signedIn is null)
            throw new InvalidCredentialsException();
        _database.OpenSession(signedIn);
        return signedIn;
    }

    /// <summary>Closes the session. Signing out twice is a no-op.</summary>
    /// <exception cref="SessionNotValidException">The session belongs to another database.</exception>
    public void SignOut(UserSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        RequireNotDisposed();
        // A session issued by another BrimelorDatabase is refused, not looked up by its id here.
        if (!ReferenceEquals(session.Database, _database))
            throw new SessionNotValidException();
        _database.EndSession(session);
    }

    /// <summary>Creates another account, which signs in with its own login and password.</summary>
    /// <exception cref="PermissionDeniedException">The actor is a storekeeper.</exception>
    /// <exception cref="ArgumentException">The login, the name or the password is not valid.</exception>
    /// <exception cref="InvalidOperationException">The login is taken.</exception>
    public UserAccount CreateUser(UserSession session, string login, string displayName, UserRole role, string password)
    {
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(displayName);
        ArgumentNullException.ThrowIfNull(password);
        RequireOpenSession(_database, session);
        var normalizedLogin = UserLogin.Normalize(login);
        var normalizedName = UserAccount.NormalizeDisplayName(displayName);
        UserPasswordPolicy.Validate(password, normalizedLogin);
        // A cast integer can hold any value, so the role is checked to be a named member before
        // anything is written.
        if (!Enum.IsDefined(role))
            throw new ArgumentOutOfRangeException(nameof(role), "The role is not a defined value.");
        return LedgerTransaction.Write(
            _database,
            connection =>
            {
                // Authorisation is decided inside the write transaction, against the actor's
                // current row.
                var actor = Authorize(connection, session, Permission.ManageUsers);
                // The duplicate check runs in the same transaction as the insert that follows, so
                // no competing transaction can claim the login in between.
                if (FindStoredByLogin(connection, normalizedLogin) is not null)
                    throw new InvalidOperationException("An account with this login already exists.");
                var now = _database.Clock.GetUtcNow();
                var id = InsertUser(connection, normalizedLogin, normalizedName, role, password, now);
                var account = new UserAccount(id, normalizedLogin, normalizedName, role, true);
                AuditLog.Append(
                    connection,
                    new AuditRequest(actor.Id, AuditAction.UserCreated, SubjectId: id, Amount: (long)role),
                    now
                );
                return account;
            }
        );
    }

    /// <summary>
    /// Changes an account's role.
    /// </summary>
    /// <exception cref="PermissionDeniedException">The actor is a storekeeper.</exception>
    /// <exception cref="KeyNotFoundException">No account has this id.</exception>
    /// <exception cref="InvalidOperationException"> The change would leave the database with no active manager.</exception>
    public void ChangeRole(UserSession session, long userId, UserRole role)
    {
        RequireOpenSession(_database, session);
        LedgerTransaction.Write(
            _database,
            connection =>
            {
                var actor = Authorize(connection, session, Permission.ManageUsers);
                var accounts = ReadAccounts(connection);
                var target = accounts.FirstOrDefault(a => a.Id == userId);
                // Only the role changes here, so the target's current active flag is passed
                // unchanged. An id with no row is passed as inactive.
                UserAccounts.RequireActiveManagerRemains(accounts, userId, role, target?.IsActive ?? false);
                // An unchanged role returns before any write, so a no-op leaves no audit entry.
                if (target!.Role == role)
                    return false;
                var now = _database.Clock.GetUtcNow();
                using (var update = connection.CreateCommand())
                {
                    update.CommandText = UpdateRoleSql;
                    update.Parameters.Add("$role", SqliteType.Integer).Value = (long)role;
                    update.Parameters.Add("$id", SqliteType.Integer).Value = userId;
                    RequireOneRow(update.ExecuteNonQuery());
                }
                AuditLog.Append(
                    connection,
                    new AuditRequest(actor.Id, AuditAction.UserRoleChanged, SubjectId: userId, Amount: (long)role),
                    now
                );
                return true;
            }
        );
    }

    /// <summary>
    /// Activates or deactivates an account. Deactivating an account with open sessions
    /// closes them, so that the change takes effect without waiting for a sign-out.
    /// </summary>
    /// <exception cref="PermissionDeniedException">The actor is a storekeeper.</exception>
    /// <exception cref="KeyNotFoundException">No account has this id.</exception>
    /// <exception cref="InvalidOperationException"> The change would leave the database with no active manager.</exception>
    public void SetActive(UserSession session, long userId, bool active)
    {
        RequireOpenSession(_database, session);
        LedgerTransaction.Write(
            _database,
            connection =>
            {
                var actor = Authorize(connection, session, Permission.ManageUsers);
                var accounts = ReadAccounts(connection);
                var target = accounts.FirstOrDefault(a => a.Id == userId);
                // Only the active flag changes here, so the target's current role is passed
                // unchanged. An id with no row is passed as a storekeeper.
                UserAccounts.RequireActiveManagerRemains(accounts, userId, target?.Role ?? UserRole.Seller, active);
                if (target!.IsActive == active)
                    return false;
                var now = _database.Clock.GetUtcNow();
                using (var update = connection.CreateCommand())
                {
                    update.CommandText = UpdateActiveSql;
                    update.Parameters.Add("$active", SqliteType.Integer).Value = active ? 1L : 0L;
                    update.Parameters.Add("$id", SqliteType.Integer).Value = userId;
                    RequireOneRow(update.ExecuteNonQuery());
                }
                AuditLog.Append(
                    connection,
                    new AuditRequest(actor.Id, AuditAction.UserActiveChanged, SubjectId: userId, Amount: active ? 1 : 0),
                    now
                );
                return true;
            }
        );
        // Sessions are ended only after the transaction has returned, so a change that threw
        // leaves them open. This also runs when the account was already inactive.
        if (!active)
            _database.EndSessionsOf(userId);
    }

    /// <summary>
    /// Changes an account's own password, on proof of the current one. The account's own
    /// sessions stay open -- the user is here, re-entering a password in front of the app.
    /// </summary>
    /// <exception cref="SessionNotValidException">The session's account is not active.</exception>
    /// <exception cref="InvalidCredentialsException">The current password is wrong.</exception>
    /// <exception cref="ArgumentException">The new password is not valid.</exception>
    public void ChangeOwnPassword(UserSession session, string currentPassword, string newPassword)
    {
        ArgumentNullException.ThrowIfNull(currentPassword);
        ArgumentNullException.ThrowIfNull(newPassword);
        RequireOpenSession(_database, session);
        // The new password is checked against the login copied into the session at sign-in.
        // Nothing in this class changes a login.
        UserPasswordPolicy.Validate(newPassword, session.Login);
        LedgerTransaction.Write(
            _database,
            connection =>
            {
                // The row is read again in this transaction, so a session whose account has since
                // been deactivated or removed is refused.
                var stored = FindStoredById(connection, session.UserId);
                if (stored is null || !stored.Account.IsActive)
                    throw new SessionNotValidException();
                if (!Matches(currentPassword, stored))
                    throw new InvalidCredentialsException();
                var id = stored.Account.Id;
                var now = _database.Clock.GetUtcNow();
                UpdateSecret(connection, id, newPassword);
                AuditLog.Append(
                    connection,
                    new AuditRequest(id, AuditAction.PasswordChanged, SubjectId: id),
                    now
                );
                return true;
            }
        );
    }

    /// <summary>Sets another account's password, replaces its salt, and clears its failure count.</summary>
    /// <exception cref="PermissionDeniedException">The actor is a storekeeper.</exception>
    /// <exception cref="KeyNotFoundException">No account has this id.</exception>
    /// <exception cref="ArgumentException">The new password is not valid.</exception>
    public void ResetPassword(UserSession session, long userId, string newPassword)
    {
        ArgumentNullException.ThrowIfNull(newPassword);
        RequireOpenSession(_database, session);
        LedgerTransaction.Write(
            _database,
            connection =>
            {
                var actor = Authorize(connection, session, Permission.ManageUsers);
                var target = FindAccountById(connection, userId)
                             ?? throw new KeyNotFoundException("No account has this id.");
                // Validation waits until the transaction has read the target, because the policy
                // needs the target's login.
                UserPasswordPolicy.Validate(newPassword, target.Login);
                var now = _database.Clock.GetUtcNow();
                UpdateSecret(connection, userId, newPassword);
                // A reset clears the failure count and any lock, so the new password works at
                // once.
                UpdateAttempts(connection, userId, 0, null);
                AuditLog.Append(
                    connection,
                    new AuditRequest(actor.Id, AuditAction.PasswordReset, SubjectId: userId),
                    now
                );
                return true;
            }
        );
    }

    /// <summary>All accounts including inactive ones, ordered by id.</summary>
    /// <exception cref="PermissionDeniedException">The actor is a storekeeper.</exception>
    public IReadOnlyList<UserAccount> List(UserSession session)
    {
        RequireOpenSession(_database, session);
        return LedgerTransaction.Read(
            _database,
            connection =>
            {
                // A read transaction is enough here, but authorisation still comes from the stored
                // row, not from the session's role.
                Authorize(connection, session, Permission.ManageUsers);
                return ReadAccounts(connection);
            }
        );
    }

    internal static void RequireOpenSession(BrimelorDatabase database, UserSession session)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(session);
        // Checked first: a disposed database has no sessions, and reporting "no session"
        // rather than the lifetime error would name the wrong problem.
        _ = database.Connection;
        if (!database.IsOpen(session))
            throw new SessionNotValidException();
    }

    /// <summary>
    /// Finds the actor's row in this transaction and states whether the permission is
    /// theirs. An inactive or deleted account is rejected like an unknown session: no role,
    /// however high, outlives a deactivation.
    /// </summary>
    internal static UserAccount Authorize(SqliteConnection connection, UserSession session, Permission permission)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(session);
        // Only the session's id is trusted; the role used for the decision comes from the row.
        var account = FindAccountById(connection, session.UserId);
        if (account is null || !account.IsActive)
            throw new SessionNotValidException();
        AccessPolicy.Require(account.Role, permission);
        return account;
    }

    private void RequireNotDisposed()
    {
        // Reading Connection serves as the disposal check, the same way RequireOpenSession uses
        // it.
        _ = _database.Connection;
    }

    private UserSession NewSession(UserAccount account, DateTimeOffset signedInAtUtc)
    {
        return new UserSession(
            _database,
            account.Id,
            account.Login,
            account.DisplayName,
            account.Role,
            signedInAtUtc
        );
    }

    private static string? TryNormalizeLogin(string login)
    {
        try
        {
            return UserLogin.Normalize(login);
        }
        catch (ArgumentException)
        {
            // An unusable login is turned into a miss so that SignIn can answer it like an unknown
            // account.
            return null;
        }
    }

    private static bool AnyUser(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = ExistsSql;
        return (long)command.ExecuteScalar()! != 0;
    }

    /// <summary>Inserts a row for an account whose secret is not hashed already, and returns its id.</summary>
    private long InsertUser(
        SqliteConnection connection,
        string login,
        string displayName,
        UserRole role,
        string secret,
        DateTimeOffset now
    )
    {
        var kdf = _database.UserKdf;
        // A fresh 16-byte salt per row, the length ReadStored demands. The parameters are stored
        // alongside, so later verification uses the same ones even after UserKdf changes.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = KeyDerivation.DeriveWrappingKey(secret, salt, kdf);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = InsertSql;
            command.Parameters.Add("$login", SqliteType.Text).Value = login;
            command.Parameters.Add("$name", SqliteType.Text).Value = displayName;
            command.Parameters.Add("$role", SqliteType.Integer).Value = (long)role;
            command.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
            command.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
            command.Parameters.Add("$memory", SqliteType.Integer).Value = (long)kdf.MemoryKiB;
            command.Parameters.Add("$iterations", SqliteType.Integer).Value = (long)kdf.Iterations;
            command.Parameters.Add("$parallelism", SqliteType.Integer).Value = (long)kdf.Parallelism;
            // Times are stored as Unix milliseconds, the same unit as locked_until_utc_ms.
            command.Parameters.Add("$createdAt", SqliteType.Integer).Value = now.ToUnixTimeMilliseconds();
            // RETURNING id gives the new row's id as a 64-bit integer.
            return (long)command.ExecuteScalar()!;
        }
        finally
        {
            // The derived hash is wiped on every path, including an insert that throws.
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    /// <summary>
    /// Replaces an account's secret: a fresh salt under the current parameters.
    /// </summary>
    private void UpdateSecret(SqliteConnection connection, long id, string secret)
    {
        var kdf = _database.UserKdf;
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = KeyDerivation.DeriveWrappingKey(secret, salt, kdf);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = UpdateSecretSql;
            command.Parameters.Add("$hash", SqliteType.Blob).Value = hash;
            command.Parameters.Add("$salt", SqliteType.Blob).Value = salt;
            command.Parameters.Add("$memory", SqliteType.Integer).Value = (long)kdf.MemoryKiB;
            command.Parameters.Add("$iterations", SqliteType.Integer).Value = (long)kdf.Iterations;
            command.Parameters.Add("$parallelism", SqliteType.Integer).Value = (long)kdf.Parallelism;
            command.Parameters.Add("$id", SqliteType.Integer).Value = id;
            RequireOneRow(command.ExecuteNonQuery());
        }
        finally
        {
            // Wiped on every path, including an update that matches no row.
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    private static void UpdateAttempts(
        SqliteConnection connection,
        long id,
        int failedAttempts,
        DateTimeOffset? lockedUntilUtc
    )
    {
        using var command = connection.CreateCommand();
        command.CommandText = UpdateAttemptsSql;
        command.Parameters.Add("$failed", SqliteType.Integer).Value = (long)failedAttempts;
        // No lock is stored as NULL, which ReadStored reads back as no lock.
        command.Parameters.Add("$lockedUntil", SqliteType.Integer).Value =
            lockedUntilUtc is { } until ? until.ToUnixTimeMilliseconds() : DBNull.Value;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        RequireOneRow(command.ExecuteNonQuery());
    }

    /// <summary>
    /// Every update above is addressed by the account's id, so it must change exactly one
    /// row; anything else is reported rather than ignored.
    /// </summary>
    private static void RequireOneRow(int affected)
    {
        // Zero means the row vanished between the read and the write; more than one would mean the
        // id is not unique.
        if (affected != 1)
            throw new InvalidOperationException("The user row could not be updated.");
    }

    /// <summary>
    /// Proves a candidate against the account's verifier. A stored verifier that cannot be
    /// derived with answers like a wrong password, after spending the same time.
    /// </summary>
    private static bool Matches(string candidate, StoredUser user)
    {
        byte[] derived;
        try
        {
            derived = KeyDerivation.DeriveWrappingKey(candidate, user.Salt, user.Kdf);
        }
        catch (ArgumentException)
        {
            SpendDerivation(user.Kdf);
            return false;
        }
        try
        {
            // How long FixedTimeEquals takes does not depend on where the first differing byte
            // lies, so the comparison reveals nothing about how close the candidate was.
            return CryptographicOperations.FixedTimeEquals(derived, user.Hash);
        }
        finally
        {
            // The derived key is wiped whether the comparison returns or throws.
            CryptographicOperations.ZeroMemory(derived);
        }
    }

    /// <summary>Spends a derivation's worth of time on an input that proves nothing.</summary>
    private static void SpendDerivation(Argon2Parameters kdf)
    {
        // The salt has the same 16-byte length as a real one, so the derivation does a comparable
        // amount of work.
        var filler = KeyDerivation.DeriveWrappingKey(TimingFiller, stackalloc byte[16], kdf);
        CryptographicOperations.ZeroMemory(filler);
    }

    private static List<UserAccount> ReadAccounts(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectAccountsSql;
        using var reader = command.ExecuteReader();
        var accounts = new List<UserAccount>();
        while (reader.Read())
            accounts.Add(ReadAccount(reader));
        return accounts;
    }

    private static UserAccount? FindAccountById(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectAccountByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadAccount(reader) : null;
    }

    private static StoredUser? FindStoredById(SqliteConnection connection, long id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectStoredByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadStored(reader) : null;
    }

    private static StoredUser? FindStoredByLogin(SqliteConnection connection, string normalizedLogin)
    {
        using var command = connection.CreateCommand();
        command.CommandText = SelectStoredByLoginSql;
        command.Parameters.Add("$login", SqliteType.Text).Value = normalizedLogin;
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadStored(reader) : null;
    }

    /// <summary>
    /// Reads an account and validates it, so that no reader of this class handles a raw row.
    /// A stored value that breaks a Core invariant is a damaged database, and distinct from
    /// a bad credential.
    /// </summary>
    private static UserAccount ReadAccount(SqliteDataReader reader)
    {
        var roleValue = reader.GetInt64(3);
        var isActiveValue = reader.GetInt64(4);
        // The range check comes before the narrowing cast, because the cast would wrap silently:
        // (int)4294967297L is 1. A stored role that large would otherwise read back as a valid
        // role.
        if (roleValue is < int.MinValue or > int.MaxValue || isActiveValue is not (0 or 1))
            throw Inconsistent();
        // Anything the UserAccount constructor rejects with an ArgumentException is reported as a
        // damaged database, not passed on as an argument error.
        try
        {
            return new UserAccount(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                (UserRole)(int)roleValue,
                isActiveValue == 1
            );
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
    }

    private static StoredUser ReadStored(SqliteDataReader reader)
    {
        var account = ReadAccount(reader);
        var hash = (byte[])reader.GetValue(5);
        var salt = (byte[])reader.GetValue(6);
        var memory = reader.GetInt64(7);
        var iterations = reader.GetInt64(8);
        var parallelism = reader.GetInt64(9);
        var failedAttempts = reader.GetInt64(10);
        // A salt must be 16 bytes, the length both InsertUser and UpdateSecret generate. A failure
        // count must be between 0 and 4.
        if (
            hash.Length != 32
            || salt.Length != 16
            || !Argon2Parameters.IsValid(memory, iterations, parallelism)
            || failedAttempts is < 0 or >= 5
        )
            throw Inconsistent();
        DateTimeOffset? lockedUntil = null;
        if (!reader.IsDBNull(11))
        {
            try
            {
                // FromUnixTimeMilliseconds accepts only -62135596800000 to 253402300799999, the
                // range of DateTimeOffset. A stored value outside it is treated as damage.
                lockedUntil = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(11));
            }
            catch (ArgumentOutOfRangeException)
            {
                throw Inconsistent();
            }
        }
        return new StoredUser(
            account,
            hash,
            salt,
            new Argon2Parameters((int)memory, (int)iterations, (int)parallelism),
            (int)failedAttempts,
            lockedUntil
        );
    }

    private static InvalidDataException Inconsistent() => new(InconsistentMessage);

    /// <summary>
    /// An account together with its stored verifier and failure state, for the sign-ins
    /// that must read the secret material together with the state it guards.
    /// </summary>
    private sealed class StoredUser
    {
        public StoredUser(
            UserAccount account,
            byte[] hash,
            byte[] salt,
            Argon2Parameters kdf,
            int failedAttempts,
            DateTimeOffset? lockedUntilUtc
        )
        {
            Account = account;
            Hash = hash;
            Salt = salt;
            Kdf = kdf;
            FailedAttempts = failedAttempts;
            LockedUntilUtc = lockedUntilUtc;
        }

        public UserAccount Account { get; }
        public byte[] Hash { get; }
        public byte[] Salt { get; }
        public Argon2Parameters Kdf { get; }
        public int FailedAttempts { get; }
        public DateTimeOffset? LockedUntilUtc { get; }
    }
}
