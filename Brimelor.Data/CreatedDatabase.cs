namespace Brimelor.Data;

/// <summary>
/// An initialized shop database and its recovery key.
/// </summary>
public sealed class CreatedDatabase
{
    /// <summary>
    /// Holds the database together with the recovery key handed out when it was created.
    /// </summary>
    internal CreatedDatabase(BrimelorDatabase database, string recoveryKey)
    {
        Database = database;
        RecoveryKey = recoveryKey;
    }

    public BrimelorDatabase Database { get; }

    public string RecoveryKey { get; }
}
