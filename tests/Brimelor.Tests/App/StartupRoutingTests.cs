/*
 * Checks which startup stage the app opens on for a given data folder and licence file, and how
 * exceptions map to the messages users see. Each case builds a fresh StartupViewModel over the
 * folder and reads Stage after InitializeAsync.
 */
using Brimelor.App;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

public class StartupRoutingTests
{
    [Fact]
    public async Task First_run_routes_by_what_the_data_folder_holds()
    {
        // A folder with no shop file leads to sign-up, a closed valid file to unlock, and a
        // zero-length file to the broken-database stage.
        using var empty = new TempShop(create: false);
        var fresh = Startup.Create(empty);
        await fresh.InitializeAsync();
        Assert.Equal(StartupStage.Signup, fresh.Stage);

        using var shop = new TempShop();
        shop.Database.Dispose();
        var existing = Startup.Create(shop);
        await existing.InitializeAsync();
        Assert.Equal(StartupStage.Unlock, existing.Stage);

        File.WriteAllBytes(shop.Path, []);
        var broken = Startup.Create(shop);
        await broken.InitializeAsync();
        Assert.Equal(StartupStage.BrokenDatabase, broken.Stage);
    }

    [Fact]
    public async Task Licence_with_a_bad_signature_goes_to_activation()
    {
        using var folder = new TempShop(create: false);
        // The licence is written where LicenseStore places it for the shop file; its signature
        // does not verify, so startup sends the user to activation.
        File.WriteAllText(LicenseStore.PathFor(Path.Combine(folder.Folder, "shop.db")), Startup.UnsignedLicense());
        var startup = Startup.Create(folder);
        await startup.InitializeAsync();
        Assert.Equal(StartupStage.Activation, startup.Stage);
        // The activation screen shows the fingerprint computed from "test-machine".
        Assert.Equal(DeviceFingerprint.Compute("test-machine"), startup.Activation.DeviceFingerprint);
    }

    [Fact]
    public void Error_messages_name_what_went_wrong()
    {
        Assert.Equal(Strings.WrongCredentials, ErrorMessages.For(new InvalidCredentialsException()));
        Assert.Equal(Strings.AccountLocked, ErrorMessages.For(new AccountLockedException(DateTimeOffset.UtcNow)));
        Assert.Equal(Strings.PermissionDenied, ErrorMessages.For(new PermissionDeniedException(UserRole.Seller, Permission.ManageUsers)));
        Assert.Equal(Strings.InsufficientStock, ErrorMessages.For(new InsufficientStockException(1, 2, 1)));
        Assert.Equal(Strings.EntryAlreadyReversed, ErrorMessages.For(new EntryAlreadyReversedException(1)));
        // Argument and operation errors map to general messages, and an exception that matches
        // nothing more specific falls back to UnexpectedError.
        Assert.Equal(Strings.InvalidValue, ErrorMessages.For(new ArgumentOutOfRangeException("x")));
        Assert.Equal(Strings.NumberTooLarge, ErrorMessages.For(new OverflowException()));
        Assert.Equal(Strings.OperationNotAllowed, ErrorMessages.For(new InvalidOperationException()));
        Assert.Equal(Strings.UnexpectedError, ErrorMessages.For(new Exception()));
    }
}
