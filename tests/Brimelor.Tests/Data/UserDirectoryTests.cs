/*
 * Checks the user accounts: a manager creates, demotes, resets and disables users; sellers are
 * refused manager actions; repeated wrong passwords lock an account; and password changes and
 * sign-out end existing access. All accounts live in the TempShop file, whose first manager is
 * made by the first call to Manager().
 */
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.Data;

public class UserDirectoryTests
{
    [Fact]
    public void Manager_creates_demotes_disables_and_resets_users()
    {
        using var shop = new TempShop();
        // The new file has no users until Manager() creates the first manager.
        Assert.False(shop.Database.Users.HasUsers());
        var manager = shop.Manager();
        var users = shop.Database.Users;

        var second = users.CreateUser(manager, "second@shop.test", "Second", UserRole.Manager, "second-pass-1");
        users.ChangeRole(manager, second.Id, UserRole.Seller);
        // The role change is read at the next sign-in.
        Assert.Equal(UserRole.Seller, users.SignIn("second@shop.test", "second-pass-1").Role);

        users.ResetPassword(manager, second.Id, "reset-pass-22");
        Assert.Throws<InvalidCredentialsException>(() => users.SignIn("second@shop.test", "second-pass-1"));
        var session = users.SignIn("second@shop.test", "reset-pass-22");

        // Disabling a user both ends sessions already issued, so a later call throws
        // SessionNotValidException, and refuses new sign-ins.
        users.SetActive(manager, second.Id, false);
        Assert.Throws<SessionNotValidException>(() => shop.Database.Catalog.Stock(session));
        Assert.Throws<InvalidCredentialsException>(() => users.SignIn("second@shop.test", "reset-pass-22"));
        // Disabled users still appear in the list: the manager and the second user make 2.
        Assert.Equal(2, users.List(manager).Count);
    }

    [Fact]
    public void Seller_is_refused_manager_work()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        shop.Database.Users.CreateUser(manager, "seller@shop.test", "Seller", UserRole.Seller, "seller-pass-1");
        var seller = shop.Database.Users.SignIn("seller@shop.test", "seller-pass-1");
        Assert.Throws<PermissionDeniedException>(() =>
            shop.Database.Users.CreateUser(seller, "other@shop.test", "Other", UserRole.Seller, "other-pass-1"));
        // Recording a dirham rate, like creating users, is a manager-only action.
        Assert.Throws<PermissionDeniedException>(() => shop.Database.DirhamRates.Record(seller, 1500, "rate"));
    }

    [Fact]
    public void Wrong_passwords_lock_the_account()
    {
        using var shop = new TempShop();
        shop.Manager();
        // Each wrong attempt may throw either exception, because the last attempts can already
        // find the account locked.
        for (var i = 0; i < SignInPolicy.MaxFailedAttempts; i++)
        {
            var thrown = Record.Exception(() => shop.Database.Users.SignIn("owner@shop.test", "not-the-password"));
            Assert.True(thrown is InvalidCredentialsException or AccountLockedException);
        }
        // Once locked, even the correct password is refused.
        Assert.Throws<AccountLockedException>(() => shop.Database.Users.SignIn("owner@shop.test", TempShop.ManagerPassword));
    }

    [Fact]
    public void Own_password_change_checks_the_current_one_and_sign_out_ends_the_session()
    {
        using var shop = new TempShop();
        var manager = shop.Manager();
        // Changing one's own password requires the current password to match.
        Assert.Throws<InvalidCredentialsException>(() =>
            shop.Database.Users.ChangeOwnPassword(manager, "not-the-password", "changed-pass-1"));
        shop.Database.Users.ChangeOwnPassword(manager, TempShop.ManagerPassword, "changed-pass-1");
        // Signing out invalidates the session, so later calls made with it throw.
        shop.Database.Users.SignOut(manager);
        Assert.Throws<SessionNotValidException>(() => shop.Database.Users.List(manager));
        shop.Database.Users.SignIn("owner@shop.test", "changed-pass-1");
    }
}
