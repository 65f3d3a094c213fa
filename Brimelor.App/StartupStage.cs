namespace Brimelor.App;

/// <summary>
/// Which startup screen shows. The first member is the zero value, so a start that fails before
/// any stage is chosen shows the sign-up screen, never the cabinet.
/// </summary>
public enum StartupStage
{
    Signup,
    VerifyCode,
    StoreName,
    Subscribe,
    Pending,
    Activation,
    CreateDatabase,
    ShowRecoveryKey,
    Unlock,
    RecoverWithKey,
    BrokenDatabase,
    CreateFirstManager,
    SignIn,
    Ready,
}
