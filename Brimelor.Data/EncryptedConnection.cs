using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Opens the project's one and only way to reach a database file: a SQLCipher-encrypted
/// SQLite connection keyed with a raw 256-bit key.
/// </summary>
internal static class EncryptedConnection
{
    /// <summary>The only key length SQLCipher accepts for a raw key: 256 bits.</summary>
    internal const int KeyLength = 32;

    // The reserved in-memory data source name; blocked outright (see ValidatePath)
    // rather than left to open an unencrypted private database that vanishes on close.
    private const string InMemoryDataSource = ":memory:";

    internal static SqliteConnection Open(string path, ReadOnlySpan<byte> key)
    {
        return Open(path, key, createIfMissing: true);
    }

    /// <summary>
    /// Identical to the creating overload except for one thing: when
    /// <paramref name="createIfMissing"/> is false, the connection is opened read-write
    /// without permission to create the file.
    /// </summary>
    internal static SqliteConnection Open(string path, ReadOnlySpan<byte> key, bool createIfMissing)
    {
        ValidatePath(path);
        // Checked after ValidatePath and before any connection is created, so a wrong-length key
        // never touches the file.
        if (key.Length != KeyLength)
        {
            throw new ArgumentException($"Key must be exactly {KeyLength} bytes.", nameof(key));
        }

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,

            // ReadWriteCreate when creating, ReadWrite when the file must already exist.
            Mode = createIfMissing ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,

            // Pooling off so Close() releases this connection's native handle rather
            // than handing it back to a pool.
            Pooling = false,
        };

        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();

            // The cipher settings are applied before ApplyRawKey. Every later statement runs only
            // once the key has been accepted.
            Execute(connection, "PRAGMA cipher = 'sqlcipher';");
            Execute(connection, "PRAGMA legacy = 4;");
            ApplyRawKey(connection, key);

            // Forces the key to actually be read against this file, so a wrong key
            // fails here, not later.
            Execute(connection, "SELECT count(*) FROM sqlite_schema;");

            // Temporary tables and indices stay in memory, not in temporary files beside the
            // database.
            Execute(connection, "PRAGMA temp_store = MEMORY;");
            Execute(connection, "PRAGMA journal_mode = DELETE;");
            // SQLite enforces foreign keys only on connections that switch them on, so every open
            // must set this.
            Execute(connection, "PRAGMA foreign_keys = ON;");

            // Reading the setting back catches an engine that ignores it. A missing row reads as
            // -1 and also fails.
            if (ReadInteger(connection, "PRAGMA foreign_keys;") != 1)
            {
                throw new NotSupportedException(
                    "The database engine does not enforce foreign keys.");
            }

            return connection;
        }
        catch
        {
            // The file handle/header lock must not outlive a failed open; the caller
            // never gets a connection object to Close.
            connection.Dispose();
            // A bare rethrow keeps the original exception and stack.
            throw;
        }
    }

    /// <summary>
    /// Rejects an empty path and the private in-memory data source name, with a clear
    /// message rather than whatever error the native layer happens to produce.
    /// </summary>
    internal static void ValidatePath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Database path must not be empty.", nameof(path));
        }

        // ":memory:", with optional surrounding whitespace.
        string trimmed = path.Trim();
        // Ordinal match after trimming, so " :memory: " is rejected as well.
        if (string.Equals(trimmed, InMemoryDataSource, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "In-memory databases are not allowed; a database file path is required.", nameof(path));
        }
    }

    private static void ApplyRawKey(SqliteConnection connection, ReadOnlySpan<byte> key)
    {
        // "x'....64 hex chars....'", SQLCipher's raw-key literal form. The assembled
        // literal is itself key material and is zeroed before this method returns.
        const int literalLength = 2 + KeyLength * 2 + 1; // x' .. ' around KeyLength*2 hex digits
        // 2 + 32 * 2 + 1 = 67 bytes: x' then 64 hex digits then a closing quote.
        byte[] keyLiteral = new byte[literalLength];
        try
        {
            keyLiteral[0] = (byte)'x';
            keyLiteral[1] = (byte)'\'';
            for (int index = 0; index < key.Length; index++)
            {
                // High nibble first. For example, byte 0x3C becomes '3' then 'C'.
                keyLiteral[2 + index * 2] = HexDigit(key[index] >> 4);
                keyLiteral[3 + index * 2] = HexDigit(key[index] & 0x0F);
            }

            keyLiteral[keyLiteral.Length - 1] = (byte)'\'';

            // Handed to the engine as bytes, never round-tripped through a string.
            SqliteException.ThrowExceptionForRC(
                SQLitePCL.raw.sqlite3_key(connection.Handle, keyLiteral),
                connection.Handle);
        }
        finally
        {
            // In finally, so the literal is zeroed even when sqlite3_key fails.
            CryptographicOperations.ZeroMemory(keyLiteral);
        }
    }

    private static byte HexDigit(int nibble)
    {
        // A nibble of 0 to 15 maps to '0' to '9' or uppercase 'A' to 'F'. For example, 11 becomes
        // 'B'.
        return (byte)(nibble < 10 ? '0' + nibble : 'A' + (nibble - 10));
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;

        // Steps the reader to completion so every row is pulled through the engine.
        using SqliteDataReader reader = command.ExecuteReader();
        // Several of these statements return a row, so stepping to the end makes each run fully.
        while (reader.Read())
        {
        }
    }

    private static long ReadInteger(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;

        object? value = command.ExecuteScalar();
        // Any non-integer or missing result becomes -1, which never equals 1.
        return value is long number ? number : -1;
    }
}
