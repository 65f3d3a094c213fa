namespace Brimelor.Core;

/// <summary>
/// An owner's movement of the drawer's cash: the owner adding to the float or taking cash out.
/// </summary>
public enum CashMovementKind
{
    /// <summary>
    /// Starts at 1, so the default zero names no movement kind.
    /// </summary>
    OwnerDeposit = 1,
    OwnerWithdrawal,
}
