/*
 * Provides the main window's menu, the signed-in user's name and sign-out. The menu is filtered
 * once, at construction, by the shop context's permissions, so later permission changes do not
 * alter it. Sign-out runs either from the command or when the idle lock expires. Both paths sign
 * the session out through the context's gate, detach from the idle lock and raise SignedOut for
 * the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimelor.App.Services;
using Brimelor.Core;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>بند في القائمة الرئيسية.</summary>
/// <param name="Key">مفتاح الشريحة المقابلة.</param>
public sealed record NavItem(string Title, string Key);

public sealed class ShellViewModel
{
    private readonly ShopContext _context;
    private readonly IdleLock _idleLock;

    public ShellViewModel(ShopContext context, IdleLock idleLock)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _idleLock = idleLock ?? throw new ArgumentNullException(nameof(idleLock));

        Menu = BuildMenu();
        SignOutCommand = new AsyncRelayCommand(SignOutAsync);
        _idleLock.Expired += OnIdleExpired;
    }

    public IReadOnlyList<NavItem> Menu { get; }

    public string UserDisplayName => _context.Session.DisplayName;

    public event EventHandler? SignedOut;

    public IAsyncRelayCommand SignOutCommand { get; }

    private async Task SignOutAsync()
    {
        await _context.Gate.RunAsync(db => db.Users.SignOut(_context.Session));
        // Detaching here means a later idle expiry cannot sign out and raise SignedOut a second
        // time.
        _idleLock.Expired -= OnIdleExpired;
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private void OnIdleExpired(object? sender, EventArgs e)
    {
        // The event handler is synchronous, so it waits for the sign-out to finish before raising
        // SignedOut.
        _context.Gate.RunAsync(db => db.Users.SignOut(_context.Session)).GetAwaiter().GetResult();
        _idleLock.Expired -= OnIdleExpired;
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyList<NavItem> BuildMenu()
    {
        // There are at most thirteen entries, and the order of the calls below is the order shown
        // in the menu.
        var menu = new List<NavItem>(13);
        Add(menu, "البيع", "sale", Permission.Sell);
        Add(menu, "الفواتير", "invoices", Permission.Sell);
        Add(menu, "الأصناف", "catalog", always: true);
        Add(menu, "المشتريات", "purchases", Permission.RecordPurchase);
        Add(menu, "المصروفات", "expenses", Permission.RecordExpense);
        Add(menu, "الصندوق", "cash", Permission.CountCash);
        Add(menu, "التقارير", "reports", Permission.ViewReports);
        Add(menu, "سعر الدرهم", "rate", always: true);
        Add(menu, "المستخدمون", "users", Permission.ManageUsers);
        Add(menu, "سجل التدقيق", "audit", Permission.ViewAudit);
        Add(menu, "كلمات المرور", "passwords", always: true);
        Add(menu, "إعدادات المتجر", "settings", Permission.ManageStoreSettings);
        // This entry is gated on ManageUsers, so it appears only to users who may manage users.
        Add(menu, "التحديث", "update", Permission.ManageUsers); // المدير وحده
        return menu;
    }

    private void Add(List<NavItem> menu, string title, string key, Permission permission)
    {
        if (_context.Allows(permission))
        {
            menu.Add(new NavItem(title, key));
        }
    }

    /// <summary>
    /// Entries passed with always set to true appear for every user regardless of role.
    /// </summary>
    private void Add(List<NavItem> menu, string title, string key, bool always)
    {
        if (always)
        {
            menu.Add(new NavItem(title, key));
        }
    }
}
