using System.Security.Cryptography;
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Creates and opens encrypted database files together with their keys files.
/// </summary>
public static class DatabaseFiles
{
    private const int SqliteCantOpen = 14;     // SQLITE_CANTOPEN
    private const int SqliteNotADatabase = 26; // SQLITE_NOTADB (also wrong key or corruption)

    /// <summary>
    /// Creates the database file and its keys file: a random recovery key, its data key, the schema
    /// brought to the current version, and a credential envelope under the password. The returned
    /// <see cref="BrimelorDatabase"/> holds the open connection.
    /// </summary>
    /// <param name="path">Path of the database file; it must not already exist, and neither must its keys file.</param>
    /// <param name="password">The password the envelope is wrapped under; must not be empty.</param>
    /// <param name="kdf">Derivation work factors for the envelope; null uses the defaults.</param>
    /// <exception cref="IOException">A file already exists at the path or at its keys path.</exception>
    public static CreatedDatabase Create(string path, string password, Argon2Parameters? kdf = null)
    {
        // The path is validated before it is made absolute.
        EncryptedConnection.ValidatePath(path);
        ArgumentException.ThrowIfNullOrEmpty(password);
        var parameters = kdf ?? Argon2Parameters.Default;
        var fullPath = System.IO.Path.GetFullPath(path);
        var keysPath = KeyEnvelope.PathFor(fullPath);
        // Checked before the database file is made, so a leftover keys file leaves no new database
        // behind.
        if (File.Exists(keysPath))
        {
            throw new IOException("A keys file already exists: " + keysPath);
        }

        // CreateNew fails if the file exists. That happens before the try, so the cleanup below
        // never deletes a database that was already there.
        using (new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
        }

        // The recovery key is always zeroed below. The data key is zeroed only on failure, because
        // on success BrimelorDatabase keeps it.
        var recoveryKey = RecoveryKey.Generate();
        var dataKey = KeyDerivation.NewDataKeyBuffer();
        SqliteConnection? connection = null;
        var committed = false;
        try
        {
            KeyDerivation.DeriveDataKey(recoveryKey, dataKey);
            // Opens the empty file claimed above; createIfMissing is false since the file now
            // exists.
            connection = EncryptedConnection.Open(fullPath, dataKey, createIfMissing: false);
            WriteEncryptedHeader(connection);
            Migrator.Run(connection, Migrator.All);
            var envelope = KeyEnvelope.Wrap(dataKey, password, parameters);
            var formatted = RecoveryKey.Format(recoveryKey);

            var created = new CreatedDatabase(new BrimelorDatabase(connection, dataKey, keysPath), formatted);
            // Last step, and the commit point: written once the whole database is readable (its header
            // and migrations).
            KeyEnvelope.WriteAtomically(keysPath, envelope.Serialize(), replaceExisting: false);
            committed = true;
            return created;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(recoveryKey);
            if (!committed)
            {
                // Any failure removes the half-made file rather than leaving it for the next attempt
                // to trip over.
                connection?.Dispose();
                CryptographicOperations.ZeroMemory(dataKey);
                FileCleanup.DeleteIfPresent(fullPath);
                // Also removes a rollback journal SQLite may have left beside the half-made file.
                FileCleanup.DeleteIfPresent(fullPath + "-journal");
            }
        }
    }

    /// <summary>
    /// Opens the database file and its keys file with the password. Every credential failure
    /// is <see cref="InvalidCredentialsException"/>; a missing file is a <see cref="FileNotFoundException"/>
    /// so the interface can report it separately.
    /// </summary>
    public static BrimelorDatabase OpenWithPassword(string path, string password)
    {
        EncryptedConnection.ValidatePath(path);
        ArgumentException.ThrowIfNullOrEmpty(password);
        var fullPath = System.IO.Path.GetFullPath(path);
        var keysPath = KeyEnvelope.PathFor(fullPath);
        // Both files must exist before any key work; either one missing is a
        // FileNotFoundException.
        RequireFile(fullPath);
        RequireFile(keysPath);

        // An unparseable keys file, including an oversized one read as empty, is reported like a
        // wrong password.
        if (!KeyEnvelope.TryParse(ReadKeysFile(keysPath), out var envelope))
        {
            throw new InvalidCredentialsException();
        }

        var dataKey = KeyDerivation.NewDataKeyBuffer();
        if (!envelope.TryUnwrap(password, dataKey))
        {
            throw new InvalidCredentialsException();
        }

        // The data key passes to OpenExisting, which owns it from here.
        return OpenExisting(fullPath, keysPath, dataKey);
    }

    /// <summary>Opens the database with the recovery key, formatted or bare.</summary>
    public static BrimelorDatabase OpenWithRecoveryKey(string path, string recoveryKey)
    {
        EncryptedConnection.ValidatePath(path);
        ArgumentNullException.ThrowIfNull(recoveryKey);
        var fullPath = System.IO.Path.GetFullPath(path);
        RequireFile(fullPath);

        // Filled by RecoveryKey.TryParse and zeroed in the finally whether or not parsing
        // succeeds.
        var entropy = new byte[RecoveryKey.RawLength];
        var dataKey = KeyDerivation.NewDataKeyBuffer();
        try
        {
            if (!RecoveryKey.TryParse(recoveryKey, entropy))
            {
                throw new InvalidCredentialsException();
            }

            KeyDerivation.DeriveDataKey(entropy, dataKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(entropy);
        }

        // The recovery key does not read the keys file; its path is only handed on to the context.
        return OpenExisting(fullPath, KeyEnvelope.PathFor(fullPath), dataKey);
    }

    // Takes ownership of dataKey: returned inside the context or zeroed on failure.
    private static BrimelorDatabase OpenExisting(string databasePath, string keysPath, byte[] dataKey)
    {
        SqliteConnection? connection = null;
        try
        {
            // An empty (zero-byte) database would take a new cipher header under any key, a wrong one
            // included, so it is refused as a credential failure before any key is written.
            if (new FileInfo(databasePath).Length == 0)
            {
                throw new InvalidCredentialsException();
            }

            try
            {
                // A wrong key shows up at this open as SQLITE_NOTADB.
                connection = EncryptedConnection.Open(databasePath, dataKey, createIfMissing: false);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteNotADatabase)
            {
                throw new InvalidCredentialsException();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteCantOpen)
            {
                // The file can disappear between RequireFile and this open.
                throw MissingFile(databasePath);
            }

            // Migrations also run on open, so an older file is brought to the current schema
            // before use.
            Migrator.Run(connection, Migrator.All);
            return new BrimelorDatabase(connection, dataKey, keysPath);
        }
        catch
        {
            connection?.Dispose();
            CryptographicOperations.ZeroMemory(dataKey);
            throw;
        }
    }

    // A fixed statement with no user input; running it writes the encrypted header.
    private static void WriteEncryptedHeader(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Setting user_version to 0 changes nothing in the schema, but it forces the first
        // encrypted write.
        command.CommandText = "PRAGMA user_version = 0;";
        command.ExecuteNonQuery();
    }

    private static void RequireFile(string path)
    {
        if (!File.Exists(path))
        {
            throw MissingFile(path);
        }
    }

    private static FileNotFoundException MissingFile(string path)
        => new("File not found: " + path, path);

    // A keys file holds at most 64 KiB; a larger one is not one.
    private static byte[] ReadKeysFile(string keysPath)
    {
        try
        {
            // 65536 bytes is 64 KiB, the most a keys file may hold.
            return new FileInfo(keysPath).Length > 65536L
                ? [] // so a swollen keys file is refused like any other
                : File.ReadAllBytes(keysPath);
        }
        catch (FileNotFoundException)
        {
            // The keys file can be removed between RequireFile and this read.
            throw MissingFile(keysPath);
        }
    }
}
