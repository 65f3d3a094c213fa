/*
 * Gives each test its own shop file in a new temporary folder, optionally created with low Argon2
 * costs so tests run fast, plus helpers to sign in a manager and reach the underlying connection.
 * Dispose closes the database, clears SQLite's connection pools and deletes the folder.
 */
using Brimelor.Data;

namespace Brimelor.Tests;

/// <summary>A shop file in a fresh temporary folder, created with cheap key-derivation costs.</summary>
public sealed class TempShop : IDisposable
{
    public const string Password = "shop-pass-123";
    public const string ManagerPassword = "manager-pass-1";
    public static readonly Argon2Parameters CheapKdf = new(8192, 1, 1);

    public TempShop(bool create = true)
    {
        // A unique folder per instance keeps tests from sharing files.
        Folder = Directory.CreateTempSubdirectory("brimelor-test-").FullName;
        Path = System.IO.Path.Combine(Folder, "shop.db");
        // With create false only the folder and path exist, and Database stays unset.
        if (create)
        {
            var created = DatabaseFiles.Create(Path, Password, CheapKdf);
            Database = created.Database;
            RecoveryKey = created.RecoveryKey;
        }
    }

    public string Folder { get; }
    public string Path { get; }
    public BrimelorDatabase Database { get; set; } = null!;
    public string RecoveryKey { get; } = "";

    /// <summary>The open file's own connection, for tests that alter stored rows behind the books.</summary>
    public static Microsoft.Data.Sqlite.SqliteConnection ConnectionOf(BrimelorDatabase database) =>
        (Microsoft.Data.Sqlite.SqliteConnection)typeof(BrimelorDatabase)
            .GetProperty("Connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(database)!;

    /// <summary>
    /// The first call creates the first manager; later calls sign that manager in with
    /// ManagerPassword.
    /// </summary>
    public UserSession Manager() => Database.Users.HasUsers()
        ? Database.Users.SignIn("owner@shop.test", ManagerPassword)
        : Database.Users.CreateFirstManager("owner@shop.test", "Owner", ManagerPassword);

    public void Dispose()
    {
        // Database may be unset when the shop was built with create false.
        Database?.Dispose();
        // Pooled connections can keep the file open, which would stop the folder from being
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed delete is ignored so that cleanup cannot fail a test.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
