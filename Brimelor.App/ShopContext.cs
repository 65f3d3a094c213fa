using Brimelor.App.Services;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App;

/// <summary>The open shop file and the signed-in user the cabinet works for.</summary>
public sealed class ShopContext
{
    public ShopContext(DatabaseGate gate, UserSession session, TimeProvider clock)
    {
        Gate = gate ?? throw new ArgumentNullException(nameof(gate));
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public DatabaseGate Gate { get; }

    public UserSession Session { get; }

    public TimeProvider Clock { get; }

    public bool Allows(Permission permission) => AccessPolicy.Allows(Session.Role, permission);
}

/// <summary>A screen that loads its own lists each time it is shown.</summary>
public interface IScreenLoad
{
    Task LoadAsync();
}

/// <summary>Whether a sale is being rung up, and when it ends.</summary>
public interface ISaleActivity
{
    bool HasOpenSale { get; }

    event EventHandler? SaleClosed;
}
