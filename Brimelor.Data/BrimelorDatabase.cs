using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// One open, unlocked database.
/// </summary>
/// <remarks>
/// The data key lives in this object for as long as it is open, and is erased
/// on <see cref="Dispose"/>. A managed byte array cannot be pinned or wiped
/// more reliably than that; the encrypted database file and the key envelope
/// are what protect the key while the application is closed.
/// </remarks>
public sealed class BrimelorDatabase : IDisposable
{
    private readonly string _keysPath;
    private SqliteConnection? _connection;
    private byte[]? _dataKey;
    private TimeProvider _clock = TimeProvider.System;
    private Argon2Parameters _userKdf = Argon2Parameters.Default;
    /// <summary>
    /// Only sessions in this set pass IsOpen. Ending a session or closing the database removes it.
    /// </summary>
    private readonly HashSet<UserSession> _sessions = [];

    internal BrimelorDatabase(SqliteConnection connection, byte[] dataKey, string keysPath)
    {
        _connection = connection;
        _dataKey = dataKey;
        _keysPath = keysPath;
        InventoryItems = new InventoryItemRepository(this);
        Invoices = new InvoiceRepository(this);
        Sales = new SalesLedger(this);
        Expenses = new ExpenseLedger(this);
        Cash = new CashLedger(this);
        Reports = new ReportReader(this);
        DirhamRates = new DirhamRateBook(this);
        Users = new UserDirectory(this);
        Audit = new AuditLog(this);
        Catalog = new CatalogBook(this);
        Purchases = new PurchaseLedger(this);
        StoreSettings = new StoreSettingsBook(this);
        Customers = new CustomerBook(this);
        ExcelImport = new ExcelImportBook(this);
    }

    /// <summary>Gets the item catalogue.</summary>
    public InventoryItemRepository InventoryItems { get; }

    /// <summary>Gets the invoice lists and single invoices.</summary>
    public InvoiceRepository Invoices { get; }

    /// <summary>Gets the sales bookkeeping.</summary>
    public SalesLedger Sales { get; }

    /// <summary>Gets the expenses bookkeeping.</summary>
    public ExpenseLedger Expenses { get; }

    /// <summary>Gets the cash-day records and their denomination counts.</summary>
    public CashLedger Cash { get; }

    /// <summary>Gets the daily and monthly totals.</summary>
    public ReportReader Reports { get; }

    /// <summary>Gets the manually recorded daily exchange rates.</summary>
    public DirhamRateBook DirhamRates { get; }

    /// <summary>Gets the store accounts and the current session's permission check.</summary>
    public UserDirectory Users { get; }

    /// <summary>Gets the tamper-evident audit trail.</summary>
    public AuditLog Audit { get; }

    /// <summary>Gets the user's reference data.</summary>
    public CatalogBook Catalog { get; }

    /// <summary>Gets the lists of verified purchases.</summary>
    public PurchaseLedger Purchases { get; }

    /// <summary>Gets the store's configuration.</summary>
    public StoreSettingsBook StoreSettings { get; }

    /// <summary>Gets the store's customers.</summary>
    public CustomerBook Customers { get; }

    /// <summary>Gets the spreadsheet import book.</summary>
    public ExcelImportBook ExcelImport { get; }

    /// <summary>
    /// Gets or sets the clock the data layer reads.
    /// </summary>
    internal TimeProvider Clock
    {
        get => _clock;
        // Null is rejected here, so readers of Clock never need a null check.
        set => _clock = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Gets or sets the key-derivation costs used for account passwords.
    /// </summary>
    internal Argon2Parameters UserKdf
    {
        get => _userKdf;
        set => _userKdf = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Gets a value indicating whether <see cref="Dispose"/> has run.</summary>
    internal bool IsDisposed => _connection is null;

    internal void OpenSession(UserSession session)
    {
        _sessions.Add(session);
    }

    /// <summary>
    /// A session passes only if the database is open, the session was created for this instance,
    /// and it has not been ended. An equal session held by another database fails the reference
    /// test.
    /// </summary>
    internal bool IsOpen(UserSession session) =>
        _connection is not null &&
        ReferenceEquals(session.Database, this) && _sessions.Contains(session);

    /// <summary>
    /// Ends one session. A repeated close does nothing.
    /// </summary>
    internal void EndSession(UserSession session)
    {
        _sessions.Remove(session);
    }

    /// <summary>
    /// Ends every session of an account whose role may no longer sign in.
    /// </summary>
    internal void EndSessionsOf(long userId)
    {
        _sessions.RemoveWhere(s => s.UserId == userId);
    }

    /// <summary>Gets the schema version the file is currently at.</summary>
    public int SchemaVersion
    {
        get
        {
            using var command = Connection.CreateCommand();
            command.CommandText = "PRAGMA user_version;";
            // user_version is returned as a 64-bit integer. The checked cast throws instead of
            // truncating a value beyond int range.
            return checked((int)(long)command.ExecuteScalar()!);
        }
    }

    internal SqliteConnection Connection =>
        _connection ?? throw new ObjectDisposedException(nameof(BrimelorDatabase));

    /// <summary>
    /// Replaces the envelope on disk with one sealed under the same data key.
    /// </summary>
    /// <param name="newPassword">The new account password.</param>
    public void SetPassword(string newPassword)
    {
        ArgumentException.ThrowIfNullOrEmpty(newPassword);
        // Read first, so a disposed database throws instead of wrapping a missing key.
        var dataKey = _dataKey ?? throw new ObjectDisposedException(nameof(BrimelorDatabase));
        // The same data key is wrapped again, so the database file is not re-encrypted; only the
        // envelope on disk changes.
        var envelope = KeyEnvelope.Wrap(dataKey, newPassword, Argon2Parameters.Default);
        // Written atomically, so an interruption leaves the old envelope or the new one, not a
        // partial file.
        KeyEnvelope.WriteAtomically(_keysPath, envelope.Serialize(), true);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Ends every open session in the same step: a session may no longer
        // be presented once the database is closed below.
        _sessions.Clear();
        // After this, IsDisposed is true and every use of Connection throws.
        _connection?.Dispose();
        _connection = null;
        if (_dataKey is not null)
        {
            // Zeroed in place before the reference is dropped, because the array itself stays in
            // memory until it is collected.
            CryptographicOperations.ZeroMemory(_dataKey);
            _dataKey = null;
        }
    }
}
