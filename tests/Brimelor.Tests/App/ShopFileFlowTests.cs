/*
 * Walks the startup screens through creating, unlocking, recovering and signing in to a shop file,
 * and checks the idle lock that ends a signed-in session. CreateShop is the shared path from an
 * empty folder to a first manager. It creates the file, confirms the recovery key and returns that
 * key so a later test can recover with it. The tests then reopen the same folder through fresh
 * StartupViewModel instances, as a restart of the app would, and read the resulting stage and
 * error text.
 */
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.Tests.App;

public class ShopFileFlowTests
{
    private const string Manager = "owner@shop.test";

    /// <summary>
    /// Steps must run in order: the database, then the shown recovery key, then the first manager;
    /// each asserted Stage shows the step before it succeeded.
    /// </summary>
    private static async Task<(StartupViewModel Startup, string RecoveryKey)> CreateShop(TempShop folder)
    {
        var startup = Startup.Create(folder);
        await startup.InitializeAsync();
        startup.CreateDatabase.Password = TempShop.Password;
        startup.CreateDatabase.ConfirmPassword = TempShop.Password;
        await startup.CreateDatabase.CreateCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.ShowRecoveryKey, startup.Stage);
        // The key is shown in space-separated groups; joined with dashes, it is the form the
        // recover screen is given later.
        var key = startup.RecoveryKey.KeyGroups.Replace(' ', '-');

        // Continue stays disabled until the user confirms having kept the key.
        Assert.False(startup.RecoveryKey.ContinueCommand.CanExecute(null));
        startup.RecoveryKey.Confirmed = true;
        await startup.RecoveryKey.ContinueCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.CreateFirstManager, startup.Stage);

        startup.FirstManager.Login = Manager;
        startup.FirstManager.DisplayName = "Owner";
        startup.FirstManager.Password = TempShop.ManagerPassword;
        startup.FirstManager.ConfirmPassword = TempShop.ManagerPassword;
        await startup.FirstManager.CreateCommand.ExecuteAsync(null);
        return (startup, key);
    }

    [Fact]
    public async Task Create_recovery_key_and_first_manager_end_at_subscribe_behind_the_licence_gate()
    {
        using var folder = new TempShop(create: false);
        var (startup, _) = await CreateShop(folder);
        // Creating writes the shop file and a ".keys" file beside it.
        Assert.True(File.Exists(folder.Path) && File.Exists(folder.Path + ".keys"));
        Assert.Equal(StartupStage.Subscribe, startup.Stage);
        // No shell is built while the licence gate holds, so the shop stays closed even after the
        // first manager exists.
        Assert.Null(startup.Shell);
        Assert.Equal("refused here", startup.Subscribe.Error);

        // Back from Subscribe routes like a fresh sign-in: the gate holds.
        await startup.Subscribe.BackCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.Subscribe, startup.Stage);
    }

    [Fact]
    public async Task Create_refuses_mismatched_and_weak_passwords_and_never_overwrites()
    {
        using var folder = new TempShop();
        // The folder opened its database on creation; closing it leaves the file to the startup
        // screens, and its bytes are kept to prove the file is never rewritten.
        folder.Database.Dispose();
        var before = File.ReadAllBytes(folder.Path);
        var startup = Startup.Create(folder);
        startup.CreateDatabase.Password = "one-password-1";
        startup.CreateDatabase.ConfirmPassword = "another-pass-2";
        await startup.CreateDatabase.CreateCommand.ExecuteAsync(null);
        // Each attempt here meets one error in turn: first the passwords do not match, then the
        // password is too short, and last the file already exists.
        Assert.Equal(Strings.PasswordMismatch, startup.CreateDatabase.Error);

        startup.CreateDatabase.Password = startup.CreateDatabase.ConfirmPassword = "short";
        await startup.CreateDatabase.CreateCommand.ExecuteAsync(null);
        Assert.Equal(Strings.InvalidValue, startup.CreateDatabase.Error);

        startup.CreateDatabase.Password = startup.CreateDatabase.ConfirmPassword = "long-enough-pass";
        await startup.CreateDatabase.CreateCommand.ExecuteAsync(null);
        Assert.Equal(Strings.DatabaseFileExists, startup.CreateDatabase.Error);
        Assert.Equal(before, File.ReadAllBytes(folder.Path));
    }

    [Fact]
    public async Task Unlock_recover_and_sign_in_open_the_existing_shop()
    {
        using var folder = new TempShop(create: false);
        string key;
        {
            var (first, recoveryKey) = await CreateShop(folder);
            key = recoveryKey;
            first.ReturnToSignIn();
        }

        var startup = Startup.Create(folder);
        await startup.InitializeAsync();
        Assert.Equal(StartupStage.Unlock, startup.Stage);
        startup.Unlock.Password = "wrong-password";
        await startup.Unlock.UnlockCommand.ExecuteAsync(null);
        Assert.Equal(Strings.WrongCredentials, startup.Unlock.Error);
        // A failed unlock clears the typed password.
        Assert.Equal(string.Empty, startup.Unlock.Password);

        await startup.Unlock.ForgotCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.RecoverWithKey, startup.Stage);
        startup.Recover.RecoveryKey = key;
        startup.Recover.NewPassword = startup.Recover.ConfirmPassword = "recovered-pass-1";
        await startup.Recover.RecoverCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.SignIn, startup.Stage);

        // MaxFailedAttempts wrong passwords lock the manager's account, so the correct password
        // that follows is refused as locked.
        for (var i = 0; i < SignInPolicy.MaxFailedAttempts; i++)
        {
            startup.SignIn.Login = Manager;
            startup.SignIn.Password = "not-the-password";
            await startup.SignIn.SignInCommand.ExecuteAsync(null);
        }

        startup.SignIn.Login = Manager;
        startup.SignIn.Password = TempShop.ManagerPassword;
        await startup.SignIn.SignInCommand.ExecuteAsync(null);
        Assert.Equal(Strings.AccountLocked, startup.SignIn.Error);

        // The recovered password is now the shop password.
        var reopened = Startup.Create(folder);
        await reopened.InitializeAsync();
        reopened.Unlock.Password = "recovered-pass-1";
        await reopened.Unlock.UnlockCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.SignIn, reopened.Stage);
    }

    [Fact]
    public async Task Idle_lock_and_sign_out_end_the_session_once()
    {
        using var services = new ShopServices();
        // The lock fires after 200 ms without a Touch; nothing touches it here, so the first shell
        // is signed out by idleness alone.
        using var idle = new IdleLock(TimeProvider.System, TimeSpan.FromMilliseconds(200));
        var shell = new ShellViewModel(services.Context, idle);
        var signedOut = new TaskCompletionSource();
        shell.SignedOut += (_, _) => signedOut.TrySetResult();

        await signedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Once signed out, the gate no longer accepts the manager's old session.
        await Assert.ThrowsAsync<SessionNotValidException>(() =>
            services.Gate.RunAsync(db => db.Users.List(services.Session)));

        // A second shell on the same lock is the only one that answers it.
        var session = await services.Gate.RunAsync(db => db.Users.SignIn(Manager, TempShop.ManagerPassword));
        // The new session comes from signing in again through the gate, and this shell shares the
        // same idle lock.
        var second = new ShellViewModel(new ShopContext(services.Gate, session, services.Clock), idle);
        var count = 0;
        second.SignedOut += (_, _) => count++;
        // After the explicit sign-out, Touch restarts the lock and the 600 ms wait spans three 200
        // ms periods, so a count of 1 shows the idle timeout does not sign this shell out again.
        await second.SignOutCommand.ExecuteAsync(null);
        idle.Touch();
        await Task.Delay(600);
        Assert.Equal(1, count);
    }
}
