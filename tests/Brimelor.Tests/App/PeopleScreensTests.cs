/*
 * Drives the user, password and store-settings view models against a temporary shop opened as its
 * manager, and checks what each screen lets a user do. The Users helper builds the users screen on
 * the manager session held by ShopServices. The Create helper fills that screen's form and runs
 * its create command. One test opens a second screen as a signed-in seller to check that manager
 * work is refused. Failures are read from each view model's Error property, since the commands
 * report them there instead of throwing.
 */
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

public class PeopleScreensTests
{
    private static UsersViewModel Users(ShopServices services) =>
        new(new LocalUsersService(services.Gate, services.Session), services.User);

    private static async Task Create(UsersViewModel users, string login, UserRole role)
    {
        users.LoginText = login;
        users.DisplayNameText = login.Split('@')[0];
        users.PasswordText = "person-pass-1";
        // Single throws unless the screen offers exactly one entry for the role.
        users.SelectedRole = users.Roles.Single(r => r.Role == role);
        await users.CreateCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Seller_created_by_the_manager_signs_in_and_is_refused_manager_work()
    {
        using var services = new ShopServices();
        var users = Users(services);
        await Create(users, "seller@shop.test", UserRole.Seller);
        // Two users: the account the shop starts with plus the new seller.
        Assert.Equal(2, users.Users.Count);

        var seller = await services.Gate.RunAsync(db => db.Users.SignIn("seller@shop.test", "person-pass-1"));
        // This screen is bound to the seller's own session, so the permission checks run as the
        // seller and not as the manager.
        var sellerUsers = new UsersViewModel(new LocalUsersService(services.Gate, seller), ShopServices.UserOf(seller));
        await Create(sellerUsers, "other@shop.test", UserRole.Seller);
        Assert.Equal(Strings.PermissionDenied, sellerUsers.Error);
        var passwords = new PasswordsViewModel(new LocalAuthService(services.Gate, seller), ShopServices.UserOf(seller));
        // The shop-password command is disabled for a seller rather than run and refused.
        Assert.False(passwords.ChangeShopPasswordCommand.CanExecute(null));
    }

    [Fact]
    public async Task Manager_demotes_disables_and_resets_passwords()
    {
        using var services = new ShopServices();
        var users = Users(services);
        await Create(users, "second@shop.test", UserRole.Manager);
        await Create(users, "third@shop.test", UserRole.Seller);

        users.SelectedUser = users.Users.Single(u => u.Login == "second@shop.test");
        await users.DemoteCommand.ExecuteAsync(null);
        // Demotion is checked through the role text the list shows, not through the stored role.
        Assert.Equal("بائع", users.Users.Single(u => u.Login == "second@shop.test").RoleText);

        // Selected again from the list as it stands after the demotion, so the reset acts on that
        // entry.
        users.SelectedUser = users.Users.Single(u => u.Login == "second@shop.test");
        users.PasswordText = "reset-pass-22";
        await users.ResetPasswordCommand.ExecuteAsync(null);
        // No assertion is needed here: SignIn throws if the reset password was not stored.
        await services.Gate.RunAsync(db => db.Users.SignIn("second@shop.test", "reset-pass-22"));

        users.SelectedUser = users.Users.Single(u => u.Login == "third@shop.test");
        await users.DisableCommand.ExecuteAsync(null);
        Assert.False(users.Users.Single(u => u.Login == "third@shop.test").IsActive);
        // A disabled account is refused even with its original, correct password.
        await Assert.ThrowsAsync<InvalidCredentialsException>(() =>
            services.Gate.RunAsync(db => db.Users.SignIn("third@shop.test", "person-pass-1")));
    }

    [Fact]
    public async Task Own_password_needs_the_current_one_and_the_shop_password_reopens_the_file()
    {
        using var services = new ShopServices();
        var passwords = new PasswordsViewModel(new LocalAuthService(services.Gate, services.Session), services.User);
        passwords.CurrentPasswordText = "not-the-password";
        passwords.NewPasswordText = passwords.ConfirmPasswordText = "changed-pass-1";
        await passwords.ChangeOwnPasswordCommand.ExecuteAsync(null);
        Assert.Equal(Strings.WrongCredentials, passwords.Error);
        passwords.CurrentPasswordText = TempShop.ManagerPassword;
        // The new-password fields still hold the earlier values, so only the current password
        // differs from the failed attempt.
        await passwords.ChangeOwnPasswordCommand.ExecuteAsync(null);
        Assert.Null(passwords.Error);

        passwords.NewShopPasswordText = passwords.ConfirmShopPasswordText = "new-shop-pass-9";
        await passwords.ChangeShopPasswordCommand.ExecuteAsync(null);
        Assert.Null(passwords.Error);
        // The old shop password no longer opens the file, so the file itself was re-keyed.
        Assert.Throws<InvalidCredentialsException>(() => DatabaseFiles.OpenWithPassword(services.Shop.Path, TempShop.Password));
        using var reopened = DatabaseFiles.OpenWithPassword(services.Shop.Path, "new-shop-pass-9");
        // Signing in to the reopened file shows that the earlier change to the owner's own
        // password was saved there too.
        reopened.Users.SignIn("owner@shop.test", "changed-pass-1");
    }

    [Fact]
    public async Task Store_settings_are_saved_with_an_image_shown_again_and_an_oversized_image_refused()
    {
        using var services = new ShopServices();
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        var picked = png;
        // The picker returns whatever picked holds when it is called, so reassigning picked later
        // changes what the next pick gets.
        var settings = new StoreSettingsViewModel(services.Settings(), services.User, _ => Task.FromResult<byte[]?>(picked));
        settings.NameText = "Nile Shop";
        settings.PhoneText = "0912";
        settings.FooterText = "Thanks";
        await settings.PickLogoCommand.ExecuteAsync(null);
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Null(settings.Error);

        // A fresh screen that loads from storage, so the values come from the saved settings and
        // not from the first screen's memory.
        var again = new StoreSettingsViewModel(services.Settings(), services.User);
        await again.LoadAsync();
        Assert.Equal(("Nile Shop", "0912"), (again.NameText, again.PhoneText));
        Assert.Equal(png, again.LogoPng);

        // This is longer than MaxImageBytes by the length of png.
        picked = [.. png, .. new byte[StoreSettingsRules.MaxImageBytes]];
        await settings.PickStampCommand.ExecuteAsync(null);
        await settings.SaveCommand.ExecuteAsync(null);
        Assert.Equal(Strings.InvalidValue, settings.Error);
        // The refused save stored no stamp.
        Assert.Null((await services.Settings().GetAsync())!.StampPng);
    }
}
