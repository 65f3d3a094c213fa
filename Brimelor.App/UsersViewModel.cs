using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>
/// A row of the users list: id, login, display name, role, and active state.
/// </summary>
public sealed record UserRow(long Id, string Login, string DisplayName, string RoleText, bool IsActive)
{
    /// <summary>
    /// Localized status label for the active state.
    /// </summary>
    public string StatusText => IsActive ? "نشط" : "معطل";
}

/// <summary>
/// Item in a role choice list for new accounts.
/// </summary>
/// <remarks>
/// Maps a <see cref="UserRole"/> to a display string.
/// </remarks>
public sealed record RoleOption(UserRole Role, string RoleText);

/// <summary>
/// ViewModel for the user management list and create/update commands.
/// </summary>
/// <remarks>
/// Uses the client <see cref="IUsersService"/>. Mutation commands require
/// <see cref="CanManage"/> against the signed-in user. Changing role, disabling,
/// and resetting passwords then <see cref="LoadAsync"/>.
/// </remarks>
public sealed partial class UsersViewModel : ObservableObject, IScreenLoad
{
    private readonly IUsersService _usersService;
    private readonly CurrentUser? _currentUser;

    [ObservableProperty]
    private IReadOnlyList<UserRow> _users = Array.Empty<UserRow>();

    [ObservableProperty]
    private UserRow? _selectedUser;

    [ObservableProperty]
    private string? _loginText;

    [ObservableProperty]
    private string? _displayNameText;

    [ObservableProperty]
    private string? _passwordText;

    [ObservableProperty]
    private RoleOption? _selectedRole;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Creates the ViewModel.
    /// </summary>
    /// <param name="users">Client users service.</param>
    /// <param name="currentUser">Signed-in principal; null restricts all manage actions.</param>
    /// <exception cref="ArgumentNullException"><paramref name="users"/> is null.</exception>
    /// <remarks>
    /// <see cref="Roles"/> is a fixed array of manager/seller options; <see cref="Users"/> stays empty until
    /// <see cref="LoadAsync"/>. If not <see cref="CanManage"/>, <see cref="Error"/> gets the permission message.
    /// </remarks>
    public UsersViewModel(IUsersService users, CurrentUser? currentUser = null)
    {
        _usersService = users ?? throw new ArgumentNullException(nameof(users));
        _currentUser = currentUser;
        Roles = new RoleOption[]
        {
            new(UserRole.Manager, "مدير"),
            new(UserRole.Seller, "بائع"),
        };
        // CanExecute reads the selection, so OnSelectedUserChanged and OnSelectedRoleChanged must
        // re-raise CanExecuteChanged for the buttons to update.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => SelectedRole is not null && CanManage);
        DemoteCommand = new AsyncRelayCommand(DemoteAsync, () => SelectedUser is not null && CanManage);
        DisableCommand = new AsyncRelayCommand(DisableAsync, () => SelectedUser is not null && CanManage);
        ResetPasswordCommand = new AsyncRelayCommand(ResetPasswordAsync, () => SelectedUser is not null && CanManage);
        // The permission message is shown up front, before any load is attempted.
        if (!CanManage)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
        }
    }

    /// <summary>
    /// Whether the signed-in user may perform manage-users actions.
    /// </summary>
    /// <value>
    /// True when <c>manage-users</c> is allowed; false without a signed-in user or when the permission is missing.
    /// </value>
    /// <remarks>
    /// Read by the commands and <see cref="LoadAsync"/>.
    /// </remarks>
    public bool CanManage
    {
        // A null signed-in user yields false, so every manage action and LoadAsync refuse.
        get => _currentUser?.Allows(Permission.ManageUsers) ?? false;
    }

    /// <summary>
    /// Role choices for the create form (manager and seller).
    /// </summary>
    public IReadOnlyList<RoleOption> Roles { get; }

    /// <summary>
    /// Command that creates the account from login, display name, role, and password fields.
    /// </summary>
    /// <remarks>
    /// Disabled until a role is selected and <see cref="CanManage"/> is true; on success, clears form fields and reloads users.
    /// </remarks>
    public IAsyncRelayCommand CreateCommand { get; }

    /// <summary>
    /// Command that switches the selected account to the seller role.
    /// </summary>
    /// <remarks>
    /// Uses <see cref="SelectedUser"/>; reloads the list on success.
    /// </remarks>
    public IAsyncRelayCommand DemoteCommand { get; }

    /// <summary>
    /// Command that deactivates the selected account.
    /// </summary>
    public IAsyncRelayCommand DisableCommand { get; }

    /// <summary>
    /// Command that sets a new password for the selected account from <see cref="PasswordText"/> and clears that field.
    /// </summary>
    public IAsyncRelayCommand ResetPasswordCommand { get; }

    /// <summary>
    /// Reloads the user list (only when <see cref="CanManage"/>).
    /// </summary>
    /// <returns>A task that completes after the list updates.</returns>
    /// <remarks>
    /// Sets <see cref="IsBusy"/> while loading; failures go to <see cref="Error"/>.
    /// </remarks>
    public async Task LoadAsync()
    {
        try
        {
            IsBusy = true;
            Error = null;
            // LoadAsync is public and reachable outside the commands, so it repeats the permission
            // check itself.
            if (!CanManage)
            {
                Error = "ليست لديك صلاحية لهذه العملية";
                return;
            }

            IReadOnlyList<UserAccount> accounts = await _usersService.ListAsync();
            // Assigning a new list raises the Users change notification; RoleText labels any role
            // other than Manager as seller.
            Users = accounts.Select(a => new UserRow(
                a.Id,
                a.Login,
                a.DisplayName,
                RoleText(a.Role),
                a.IsActive)).ToList();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            // Also runs when a command calls LoadAsync, so IsBusy is already false before that
            // command's own finally runs.
            IsBusy = false;
        }
    }

    private async Task CreateAsync()
    {
        // A command can be executed without consulting CanExecute, so each one repeats its guards
        // here.
        if (!CanManage)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        // A missing role returns silently, with no error shown.
        if (SelectedRole is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Null fields are sent as empty strings; this method does no validation of its own.
            await _usersService.CreateUserAsync(
                LoginText ?? string.Empty,
                DisplayNameText ?? string.Empty,
                SelectedRole.Role,
                PasswordText ?? string.Empty);
            // Fields are cleared only after the create succeeds; on failure they stay for
            // correction.
            LoginText = string.Empty;
            DisplayNameText = string.Empty;
            PasswordText = string.Empty;
            // Clearing the role disables CreateCommand, via OnSelectedRoleChanged, until another
            // role is picked.
            SelectedRole = null;
            // LoadAsync catches its own failures, so a failed reload shows in Error but never
            // reaches the catch below.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DemoteAsync()
    {
        if (!CanManage)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        if (SelectedUser is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Demotion always targets Seller; this view has no promote command.
            await _usersService.ChangeRoleAsync(SelectedUser.Id, UserRole.Seller);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DisableAsync()
    {
        if (!CanManage)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        if (SelectedUser is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Only deactivates; this view offers no way to re-enable an account.
            await _usersService.SetActiveAsync(SelectedUser.Id, false);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ResetPasswordAsync()
    {
        if (!CanManage)
        {
            Error = "ليست لديك صلاحية لهذه العملية";
            return;
        }

        if (SelectedUser is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // An empty PasswordText is sent as an empty string rather than rejected here.
            await _usersService.ResetPasswordAsync(SelectedUser.Id, PasswordText ?? string.Empty);
            // Cleared only after success, so the typed password stays in the field when the reset
            // fails.
            PasswordText = string.Empty;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Error = ErrorMessages.For(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string RoleText(UserRole role) => role == UserRole.Manager ? "مدير" : "بائع";

    /// <summary>
    /// Without these calls the buttons keep their old enabled state after the selection changes.
    /// </summary>
    partial void OnSelectedUserChanged(UserRow? value)
    {
        DemoteCommand.NotifyCanExecuteChanged();
        DisableCommand.NotifyCanExecuteChanged();
        ResetPasswordCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedRoleChanged(RoleOption? value) => CreateCommand.NotifyCanExecuteChanged();
}
