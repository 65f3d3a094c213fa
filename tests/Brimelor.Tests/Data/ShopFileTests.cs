/*
 * Checks how the encrypted shop file is created and opened: a file opens only with its password or
 * recovery key, a recovery-key opening can set a new password, the file cannot be read as plain
 * SQLite or created over, and missing, empty or newer-schema files are refused.
 */
using Brimelor.Data;
using Microsoft.Data.Sqlite;

namespace Brimelor.Tests.Data;

public class ShopFileTests
{
    [Fact]
    public void Created_file_opens_with_password_and_recovery_key_and_refuses_wrong_ones()
    {
        using var shop = new TempShop();
        var version = shop.Database.SchemaVersion;
        Assert.True(version > 0);
        // The file is closed before reopening, so the next opens read what was written to disk.
        shop.Database.Dispose();

        using (var reopened = DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password))
            Assert.Equal(version, reopened.SchemaVersion);
        Assert.Throws<InvalidCredentialsException>(() => DatabaseFiles.OpenWithPassword(shop.Path, "wrong-password"));
        // A recovery key of the correct length but wrong content is refused with
        // InvalidCredentialsException.
        Assert.Throws<InvalidCredentialsException>(() =>
            DatabaseFiles.OpenWithRecoveryKey(shop.Path, new string('A', shop.RecoveryKey.Length)));

        // After opening with the recovery key, SetPassword replaces the password, so the old one
        // fails and the new one opens the file.
        using (var recovered = DatabaseFiles.OpenWithRecoveryKey(shop.Path, shop.RecoveryKey))
            recovered.SetPassword("new-shop-pass-1");
        Assert.Throws<InvalidCredentialsException>(() => DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password));
        DatabaseFiles.OpenWithPassword(shop.Path, "new-shop-pass-1").Dispose();
    }

    [Fact]
    public void File_is_encrypted_and_never_overwritten()
    {
        using var shop = new TempShop();
        shop.Database.Dispose();
        // Without the key, SQLite can open the file handle, but the first query throws because the
        // contents are not readable as a database.
        using (var plain = new SqliteConnection($"Data Source={shop.Path};Mode=ReadOnly;Pooling=False"))
        {
            plain.Open();
            using var command = plain.CreateCommand();
            command.CommandText = "SELECT count(*) FROM sqlite_master;";
            Assert.Throws<SqliteException>(() => command.ExecuteScalar());
        }
        // Creating at a path that already holds a file throws IOException, and the existing file
        // still opens afterwards.
        Assert.Throws<IOException>(() => DatabaseFiles.Create(shop.Path, TempShop.Password, TempShop.CheapKdf));
        DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password).Dispose();
    }

    [Fact]
    public void Empty_or_missing_file_is_refused()
    {
        using var shop = new TempShop(create: false);
        Assert.Throws<FileNotFoundException>(() => DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password));
        // Creates the file and disposes it at once, only so that the file exists.
        using (var created = DatabaseFiles.Create(shop.Path, TempShop.Password, TempShop.CheapKdf).Database) { }
        // An emptied file is reported as bad credentials rather than not found.
        File.WriteAllBytes(shop.Path, []);
        Assert.Throws<InvalidCredentialsException>(() => DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password));
    }

    [Fact]
    public void File_from_a_newer_version_is_refused()
    {
        using var shop = new TempShop();
        var connection = TempShop.ConnectionOf(shop.Database);
        using (var command = connection.CreateCommand())
        {
            // Writes a user_version one above what this code knows, which opening must refuse with
            // DatabaseTooNewException.
            command.CommandText = $"PRAGMA user_version = {shop.Database.SchemaVersion + 1};";
            command.ExecuteNonQuery();
        }
        shop.Database.Dispose();
        Assert.Throws<DatabaseTooNewException>(() => DatabaseFiles.OpenWithPassword(shop.Path, TempShop.Password));
    }
}
