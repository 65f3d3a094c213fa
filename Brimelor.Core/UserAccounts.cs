namespace Brimelor.Core;

/// <summary>
/// Invariants that span more than one account.
/// </summary>
public static class UserAccounts
{
    /// <summary>
    /// Applies an update to the given accounts before it is written, and throws
    /// unless at least one active manager remains once the account
    /// <paramref name="userId"/> has the new role and active flag.
    /// </summary>
    public static void RequireActiveManagerRemains(
        IReadOnlyList<UserAccount> accounts, long userId, UserRole newRole, bool newActive)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        // Every element is checked before any decision, so a bad list throws even when an active
        // manager would have been found early.
        var ids = new HashSet<long>();
        foreach (var account in accounts)
        {
            if (account is null)
            {
                throw new ArgumentException("The list of accounts has a null element.", nameof(accounts));
            }
            if (!ids.Add(account.Id))
            {
                throw new ArgumentException("The list of accounts has a duplicate id.", nameof(accounts));
            }
        }

        if (!Enum.IsDefined(newRole))
        {
            throw new ArgumentOutOfRangeException(nameof(newRole), "The role is not a defined value.");
        }

        // The target must be in the list. Otherwise the new role and flag would apply to no
        // account.
        if (!ids.Contains(userId))
        {
            throw new KeyNotFoundException("No account has this id.");
        }

        // Example: account 1 is an active manager and account 2 an active seller. Deactivating 1
        // throws; deactivating 2 returns.
        foreach (var account in accounts)
        {
            var isTarget = account.Id == userId;
            var role = isTarget ? newRole : account.Role;
            var active = isTarget ? newActive : account.IsActive;
            if (role == UserRole.Manager && active)
            {
                return;
            }
        }

        throw new InvalidOperationException("At least one active manager must remain.");
    }
}
