using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimelor.App.Services;
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

/// <summary>Drives startup: sign-up or activation, a first-run create form, then unlock/recover,
/// then the app. A broken database is not handed to the first person who showed up — it gets
/// a screen that says what happened.</summary>
public sealed partial class StartupViewModel : ObservableObject
{
    private readonly AppPaths _paths;
    private readonly IMachineIdentity _machine;
    private readonly ActivationClient _activation;
    private readonly TimeProvider _clock;
    private readonly Argon2Parameters? _newDatabaseKdf;
    private readonly IdleLock? _idleLock;
    private BrimelorDatabase? _database;
    private DatabaseGate? _gate;
    private IFilePicker? _filePicker;
    private LicenseApiClient? _licenseApi;
    private LicenseSessionStore? _sessionStore;
    private IGoogleSignIn? _googleSignIn;
    private string? _bearerToken;
    private CancellationTokenSource? _resendCts;
    private CancellationTokenSource? _pendingCts;
    private CancellationTokenSource? _licenseRefreshCts;

    /// <summary>The running app's version — read from the assembly, never typed twice.</summary>
    private static readonly ReleaseVersion CurrentVersion = ReadCurrentVersion();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady))]
    [NotifyPropertyChangedFor(nameof(IsActivation))]
    [NotifyPropertyChangedFor(nameof(IsCreateDatabase))]
    [NotifyPropertyChangedFor(nameof(IsShowRecoveryKey))]
    [NotifyPropertyChangedFor(nameof(IsUnlock))]
    [NotifyPropertyChangedFor(nameof(IsRecoverWithKey))]
    [NotifyPropertyChangedFor(nameof(IsBrokenDatabase))]
    [NotifyPropertyChangedFor(nameof(IsCreateFirstManager))]
    [NotifyPropertyChangedFor(nameof(IsSignIn))]
    [NotifyPropertyChangedFor(nameof(IsSignup))]
    [NotifyPropertyChangedFor(nameof(IsVerifyCode))]
    [NotifyPropertyChangedFor(nameof(IsStoreName))]
    [NotifyPropertyChangedFor(nameof(IsSubscribe))]
    [NotifyPropertyChangedFor(nameof(IsPending))]
    private StartupStage _stage;

    [ObservableProperty]
    private ShellViewModel? _shell;

    [ObservableProperty]
    private NavItem? _activeNavItem;

    [ObservableProperty]
    private object? _currentScreen;

    [ObservableProperty]
    private LicensePhase _phase;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrialBarTextFormatted))]
    private int _daysLeft;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrial))]
    private bool _showTrialBar;

    /// <summary>
    /// Empty until EnterReady builds the screens, and emptied again on sign-out.
    /// </summary>
    private Dictionary<string, object?> _screens = new();

    /// <summary>
    /// How often the running app re-checks the server-issued trial/subscription state
    /// while the cabinet is open — small enough that a shop exported under the trial
    /// notices the conversion within a day, not because it restarted the app.
    /// </summary>
    public static readonly TimeSpan LicenseCheckInterval = TimeSpan.FromHours(6);

    /// <summary>How often the "تحت المراجعة" screen asks whether the shop became ACTIVE —
    /// this polls the SERVER (the license record), never the shop database.</summary>
    public static readonly TimeSpan PendingCheckInterval = TimeSpan.FromMinutes(1);

    /// <summary>How long after entering the app the first online update check runs — short
    /// enough to catch an available release in the session the user walks away from on,
    /// without racing the first screen paint while the window is still opening.</summary>
    public static readonly TimeSpan FirstUpdateCheckDelay = TimeSpan.FromMinutes(1);

    /// <summary>How often the running app re-checks for an update afterwards. A shop that
    /// never restarts the app still finds out within a day.</summary>
    public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    /// <summary>Applies an update only while the shop's single database is closed, then leaves
    /// through the app's own shutdown path (which closes the database) — never replaces a
    /// program that still holds it.</summary>
    private UpdateInstallCoordinator? _updateCoordinator;

    /// <summary>Applies a downloaded, verified update.</summary>
    public IUpdateInstaller UpdateInstaller { get; set; } =
        new VelopackUpdateInstaller();

    /// <summary>The own "تسجيل الدخول / إنشاء حساب" screen — the first thing a brand-new
    /// user sees, before any email is sent and before any code or shop is asked for.</summary>
    public SignupViewModel Signup { get; }

    /// <summary>The six-digit-code step of the shop signup: send a code to an email,
    /// enter it, get a bearer token the rest of the flow uses.</summary>
    public VerifyCodeViewModel VerifyCode { get; }

    /// <summary>The store-name step of the shop signup: name the shop, get a signed
    /// license from the server, enter the database flow.</summary>
    public StoreNameViewModel StoreName { get; }

    /// <summary>The "اختر خطتك" screen — pick a plan, see the account's number, send a receipt.</summary>
    public SubscribeViewModel Subscribe { get; }

    /// <summary>The "تحت المراجعة" screen shown after a payment is submitted.</summary>
    public PendingViewModel Pending { get; }

    /// <summary>The credential-free activation form.</summary>
    public ActivationViewModel Activation { get; }

    /// <summary>The first-run database creation form.</summary>
    public CreateDatabaseViewModel CreateDatabase { get; }

    /// <summary>The give-this-back-to-me key screen that follows creation.</summary>
    public RecoveryKeyViewModel RecoveryKey { get; }

    /// <summary>The returning-run password gate.</summary>
    public UnlockViewModel Unlock { get; }

    /// <summary>The recovery-key form.</summary>
    public RecoverWithKeyViewModel Recover { get; }

    /// <summary>The actionable "nothing is wrong with the app" screen a damaged database gets
    /// instead of a generic sign-in.</summary>
    public BrokenDatabaseViewModel BrokenDatabase { get; } = new();

    /// <summary>Creating the first manager of an existing shop.</summary>
    public FirstManagerViewModel FirstManager { get; }

    /// <summary>An ordinary sign-in.</summary>
    public SignInViewModel SignIn { get; }

    /// <summary>The shop the user is working in — empty until a sign-in.</summary>
    public ShopContext? Context { get; private set; }

    public bool IsReady => Stage == StartupStage.Ready;
    public bool IsActivation => Stage == StartupStage.Activation;
    public bool IsCreateDatabase => Stage == StartupStage.CreateDatabase;
    public bool IsShowRecoveryKey => Stage == StartupStage.ShowRecoveryKey;
    public bool IsUnlock => Stage == StartupStage.Unlock;
    public bool IsRecoverWithKey => Stage == StartupStage.RecoverWithKey;
    public bool IsBrokenDatabase => Stage == StartupStage.BrokenDatabase;
    public bool IsCreateFirstManager => Stage == StartupStage.CreateFirstManager;
    public bool IsSignIn => Stage == StartupStage.SignIn;

    // The own named sign-in — each step visible only on its own stage.
    public bool IsSignup => Stage == StartupStage.Signup;
    public bool IsVerifyCode => Stage == StartupStage.VerifyCode;
    public bool IsStoreName => Stage == StartupStage.StoreName;
    public bool IsSubscribe => Stage == StartupStage.Subscribe;
    public bool IsPending => Stage == StartupStage.Pending;

    // The trial strip's own visibility flag.
    public bool IsTrial => ShowTrialBar;

    public string TrialBarTextFormatted =>
        $"فترة التجربة · باقٍ {DaysLeft} يومًا — كل الميزات مفتوحة";

    /// <summary>The subscribe success screen's "انقر هنا للإشتراك" button.</summary>
    public IAsyncRelayCommand OpenSubscribeCommand { get; }

    public StartupViewModel(AppPaths paths, IMachineIdentity machine, ActivationClient activation,
        TimeProvider clock, Argon2Parameters? newDatabaseKdf = null, IdleLock? idleLock = null,
        LicenseApiClient? licenseApi = null, LicenseSessionStore? sessionStore = null,
        IGoogleSignIn? googleSignIn = null)
    {
        // These four are required. The remaining dependencies are optional and are built lazily on
        // first use.
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _newDatabaseKdf = newDatabaseKdf;
        _idleLock = idleLock;
        _licenseApi = licenseApi;
        _sessionStore = sessionStore;
        _googleSignIn = googleSignIn;

        Signup = new SignupViewModel(
            new AsyncRelayCommand(SendEmailAsync),
            new AsyncRelayCommand(GoogleAsync),
            new AsyncRelayCommand(OpenActivationAsync));
        VerifyCode = new VerifyCodeViewModel(
            new AsyncRelayCommand(VerifyAsync),
            new AsyncRelayCommand(ResendAsync, () => VerifyCode?.CanResend ?? true),
            new AsyncRelayCommand(ChangeEmailAsync));
        StoreName = new StoreNameViewModel(new AsyncRelayCommand(StartStoreAsync));
        Subscribe = new SubscribeViewModel(
            new AsyncRelayCommand(SubmitPaymentAsync),
            new AsyncRelayCommand(BackFromSubscribeAsync),
            PickReceiptBytesAsync);
        Pending = new PendingViewModel(new AsyncRelayCommand(BackFromPendingAsync));
        OpenSubscribeCommand = new AsyncRelayCommand(SubscribeAsync);

        Activation = new ActivationViewModel(new AsyncRelayCommand(ActivateAsync));
        CreateDatabase = new CreateDatabaseViewModel(new AsyncRelayCommand(CreateAsync));
        RecoveryKey = new RecoveryKeyViewModel(
            new AsyncRelayCommand(ContinueAsync, () => RecoveryKey?.Confirmed ?? false));
        Unlock = new UnlockViewModel(new AsyncRelayCommand(UnlockAsync), new AsyncRelayCommand(GoToRecoveryAsync));
        Recover = new RecoverWithKeyViewModel(new AsyncRelayCommand(RecoverAsync));
        FirstManager = new FirstManagerViewModel(new AsyncRelayCommand(CreateFirstManagerAsync));
        SignIn = new SignInViewModel(new AsyncRelayCommand(SignInAsync));
    }

    private static ReleaseVersion ReadCurrentVersion()
    {
        var version = typeof(StartupViewModel).Assembly.GetName().Version;
        // Build is -1 when the assembly version has only two parts, so it is clamped to 0; "2.3"
        // gives 2.3.0. Revision is ignored, and no version at all gives 1.0.0.
        return version is not null
            ? new ReleaseVersion(version.Major, version.Minor, Math.Max(version.Build, 0))
            : new ReleaseVersion(1, 0, 0);
    }

    /// <summary>The decided stage, then moved on the UI thread.</summary>
    public Task InitializeAsync()
    {
        _bearerToken = SessionStore.Load();
        var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
        // Order matters. A license valid for this device goes straight to the database flow. Any
        // other status except NotLicensed (such as Expired or WrongDevice) goes to activation with
        // this device's fingerprint shown. Only when there is no device license at all do the
        // server license and the database file get a say.
        var licensed = LicenseStore.Status(_paths.DatabasePath, fingerprint, _clock.GetUtcNow());
        if (licensed == LicenseStatus.Activated)
        {
            Stage = ChooseDatabaseStage();
            return Task.CompletedTask;
        }
        if (licensed != LicenseStatus.Missing)
        {
            Activation.DeviceFingerprint = fingerprint;
            Stage = StartupStage.Activation;
            return Task.CompletedTask;
        }
        // A server-issued license or an existing database means the shop already signed up, so
        // signup is skipped. The server license is judged later, after sign-in, in
        // EnterAfterSessionAsync.
        if (File.Exists(ServerLicenseStore.PathFor(_paths.DatabasePath))
            || File.Exists(_paths.DatabasePath))
        {
            Stage = ChooseDatabaseStage();
            return Task.CompletedTask;
        }
        // No license and no shop — the first-run sign-in is Signup (email +
        // verify-code + store-name).
        Stage = StartupStage.Signup;
        return Task.CompletedTask;
    }

    private StartupStage ChooseDatabaseStage()
    {
        var path = _paths.DatabasePath;
        // A zero-length file is caught before the existence check below. Without this step an
        // empty file would go to the password gate and fail there as a wrong password.
        if (File.Exists(path) && new FileInfo(path).Length == 0)
        {
            return StartupStage.BrokenDatabase;
        }

        // An existing file always goes to Unlock and is never offered for creation, so a shop is
        // never overwritten from here.
        return File.Exists(path) ? StartupStage.Unlock : StartupStage.CreateDatabase;
    }

    /// <summary>The bearer-token endpoints — the shop server. Constructed lazily
    /// around a single <see cref="HttpClient"/>; tests inject their own instance.</summary>
    private LicenseApiClient LicenseApi => _licenseApi ??= new LicenseApiClient(
        new HttpClient(), LicenseEndpoint.BaseUrl);

    private LicenseSessionStore SessionStore => _sessionStore ??=
        new LicenseSessionStore(_paths, new WindowsDpapiTokenProtector());

    private IGoogleSignIn GoogleSignIn => _googleSignIn ??= new LoopbackGoogleSignIn(new HttpClient());

    /// <summary>Verifies the license on this device — every mode. An activation
    /// code (offline or live) carries the license and needs no token.</summary>
    private async Task ActivateAsync()
    {
        var code = Activation.ActivationCode ?? string.Empty;
        code = code.Trim();
        if (code.Length == 0)
        {
            Activation.Error = "أدخل رمز التفعيل";
            return;
        }

        Activation.IsBusy = true;
        try
        {
            var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());

            ActivationResult result;
            // An offline code is decoded locally with no network call, and its license is used as
            // if the server had returned it.
            bool isOffline = OfflineActivationCode.TryDecode(code, out var offlineLicense);
            if (isOffline)
            {
                result = new ActivationResult(true, offlineLicense!, null);
            }
            else
            {
                // The live activation path.
                result = await _activation.ActivateAsync(code, fingerprint, CancellationToken.None);
            }

            if (!result.Succeeded)
            {
                Activation.Error = result.ErrorMessage
                    ?? "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
                return;
            }

            try
            {
                // Installing proves only that the content parses. An InvalidDataException here is
                // reported per source, because an offline code is most often pasted incompletely.
                LicenseStore.Install(_paths.DatabasePath, result.LicenseContent!);
            }
            catch (InvalidDataException)
            {
                Activation.Error = isOffline
                    ? "رمز التفعيل غير صحيح؛ انسخه كاملًا كما وصلك وحاول مرة أخرى"
                    : "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
                return;
            }

            // The status is re-read after installing, since a well-formed license can still be
            // expired or bound to another device. Those two cases are shown as StatusText with
            // Error cleared, because the code itself was accepted.
            var after = LicenseStore.Status(_paths.DatabasePath, fingerprint, _clock.GetUtcNow());
            if (after == LicenseStatus.Expired)
            {
                Activation.StatusText = "انتهت صلاحية هذا الترخيص؛ تواصل مع الدعم";
                Activation.Error = null;
                return;
            }
            if (after == LicenseStatus.DeviceMismatch)
            {
                Activation.StatusText = "هذا الترخيص لجهاز آخر؛ فعّل هذا الجهاز أولًا";
                Activation.Error = null;
                return;
            }
            if (after != LicenseStatus.Activated)
            {
                Activation.Error = "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
                return;
            }

            Activation.Error = null;
            Activation.StatusText = null;

            // A shop must never be replaced: without a database it routes to
            // creation; otherwise it unlocks.
            Stage = File.Exists(_paths.DatabasePath)
                  ? StartupStage.Unlock
                  : StartupStage.CreateDatabase;
        }
        catch (Exception)
        {
            Activation.Error = "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى";
        }
        finally
        {
            Activation.IsBusy = false;
        }
    }

    private async Task CreateAsync()
    {
        var password = CreateDatabase.Password ?? string.Empty;
        var confirm = CreateDatabase.ConfirmPassword ?? string.Empty;
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            CreateDatabase.Error = "كلمتا المرور غير متطابقتين";
            return;
        }

        CreateDatabase.IsBusy = true;
        try
        {
            // The length check lives in the data layer; checking it here too stops a bad
            // password before a second of Argon2 is spent finding out.
            ShopPasswordPolicy.Validate(password);

            // Key derivation runs on the thread pool so the window stays responsive during Argon2.
            var created = await Task.Run(
                () => DatabaseFiles.Create(_paths.DatabasePath, password, _newDatabaseKdf));

            // All later access to the database goes through this one gate.
            _database = created.Database;
            _gate = new DatabaseGate(_database);
            // Dashes become spaces for display, e.g. "ABCD-EFGH" shows as "ABCD EFGH".
            RecoveryKey.KeyGroups = GroupKey(created.RecoveryKey);
            // Confirmed is reset for every new key, so the key screen always needs a fresh
            // confirmation before continuing.
            RecoveryKey.Confirmed = false;

            CreateDatabase.Error = null;
            CreateDatabase.Password = string.Empty;
            CreateDatabase.ConfirmPassword = string.Empty;
            Stage = StartupStage.ShowRecoveryKey;
        }
        catch (IOException)
        {
            CreateDatabase.Error = "يوجد ملف بيانات سابق في مجلد البرنامج؛ لا يُنشأ فوقه";
        }
        catch (Exception exception)
        {
            CreateDatabase.Error = ErrorMessages.For(exception);
        }
        finally
        {
            CreateDatabase.IsBusy = false;
        }
    }

    private Task ContinueAsync()
    {
        // The key never outlives the screen — clear before leaving.
        RecoveryKey.KeyGroups = string.Empty;
        RecoveryKey.Confirmed = false;
        Stage = StartupStage.CreateFirstManager;
        return Task.CompletedTask;
    }

    private async Task UnlockAsync()
    {
        var password = Unlock.Password ?? string.Empty;
        Unlock.IsBusy = true;
        try
        {
            // A wrong password surfaces as an exception and is shown through ErrorMessages.
            var database = await Task.Run(() => DatabaseFiles.OpenWithPassword(_paths.DatabasePath, password));
            _database = database;
            _gate = new DatabaseGate(database);

            // The stage is not stored anywhere — it is read: a database with no user
            // yet must reach the First-Manager screen.
            var hasUsers = await _gate.RunAsync(db => db.Users.HasUsers());

            Unlock.Error = null;
            Unlock.Password = string.Empty;
            Stage = hasUsers ? StartupStage.SignIn : StartupStage.CreateFirstManager;
        }
        catch (Exception exception)
        {
            // The password is cleared on failure too, so a failed attempt leaves nothing typed in
            // the box.
            Unlock.Password = string.Empty;
            Unlock.Error = ErrorMessages.For(exception);
        }
        finally
        {
            Unlock.IsBusy = false;
        }
    }

    private Task GoToRecoveryAsync()
    {
        Unlock.Error = null;
        Stage = StartupStage.RecoverWithKey;
        return Task.CompletedTask;
    }

    private async Task RecoverAsync()
    {
        var key = Recover.RecoveryKey ?? string.Empty;
        var password = Recover.NewPassword ?? string.Empty;
        var confirm = Recover.ConfirmPassword ?? string.Empty;
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            Recover.Error = "كلمتا المرور غير متطابقتين";
            return;
        }

        Recover.IsBusy = true;
        try
        {
            // The new password is checked before the recovery key is tried, so a weak password
            // costs no key derivation.
            ShopPasswordPolicy.Validate(password);
            // Opening with the key and setting the new password run together. If SetPassword
            // throws, the opened database is closed and never assigned to _database.
            var database = await Task.Run(() =>
            {
                var opened = DatabaseFiles.OpenWithRecoveryKey(_paths.DatabasePath, key);
                try
                {
                    opened.SetPassword(password);
                }
                catch
                {
                    opened.Dispose();
                    throw;
                }
                return opened;
            });

            _database = database;
            _gate = new DatabaseGate(database);
            var hasUsers = await _gate.RunAsync(db => db.Users.HasUsers());

            Recover.Error = null;
            Recover.RecoveryKey = string.Empty;
            Recover.NewPassword = string.Empty;
            Recover.ConfirmPassword = string.Empty;
            Stage = hasUsers ? StartupStage.SignIn : StartupStage.CreateFirstManager;
        }
        catch (Exception exception)
        {
            Recover.Error = ErrorMessages.For(exception);
        }
        finally
        {
            Recover.IsBusy = false;
        }
    }

    private async Task CreateFirstManagerAsync()
    {
        var login = FirstManager.Login ?? string.Empty;
        var name = FirstManager.DisplayName ?? string.Empty;
        var password = FirstManager.Password ?? string.Empty;
        var confirm = FirstManager.ConfirmPassword ?? string.Empty;
        if (!string.Equals(password, confirm, StringComparison.Ordinal))
        {
            FirstManager.Error = "كلمتا المرور غير متطابقتين";
            return;
        }

        FirstManager.IsBusy = true;
        try
        {
            // A null gate means no database was opened. The exception message reaches the user
            // through ErrorMessages.
            var gate = _gate ?? throw new InvalidOperationException("The database is not open.");
            var session = await gate.RunAsync(db => db.Users.CreateFirstManager(login, name, password));

            // Context must be set before entering, because EnterReady reads it with a
            // null-forgiving operator.
            Context = new ShopContext(gate, session, _clock);
            FirstManager.Error = null;
            FirstManager.Password = string.Empty;
            FirstManager.ConfirmPassword = string.Empty;

            await EnterAfterSessionAsync();
        }
        catch (Exception exception)
        {
            FirstManager.Error = ErrorMessages.For(exception);
        }
        finally
        {
            FirstManager.IsBusy = false;
        }
    }

    private async Task SignInAsync()
    {
        var login = SignIn.Login ?? string.Empty;
        var password = SignIn.Password ?? string.Empty;

        SignIn.IsBusy = true;
        try
        {
            var gate = _gate ?? throw new InvalidOperationException("The database is not open.");
            var session = await gate.RunAsync(db => db.Users.SignIn(login, password));

            Context = new ShopContext(gate, session, _clock);
            SignIn.Error = null;
            SignIn.Password = string.Empty;

            await EnterAfterSessionAsync();
        }
        catch (Exception exception)
        {
            SignIn.Password = string.Empty;
            SignIn.Error = ErrorMessages.For(exception);
        }
        finally
        {
            SignIn.IsBusy = false;
        }
    }

    private static string GroupKey(string recoveryKey) => recoveryKey.Replace('-', ' ');

    /// <summary>Shared exit for both sign-in paths (create-first-manager and ordinary sign-in).
    /// routes by the device license first, then by the stored server license.</summary>
    private async Task EnterAfterSessionAsync()
    {
        // Before anyone has signed in there is no cabinet to enter: back to the shop-file stages,
        // or to sign-in while the file is already open.
        if (Context is null)
        {
            Stage = _gate is null ? ChooseDatabaseStage() : StartupStage.SignIn;
            return;
        }

        var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
        // A valid device license enters directly and starts no server refresh loop. Only the
        // server-license path below keeps re-checking.
        if (LicenseStore.Status(_paths.DatabasePath, fingerprint, _clock.GetUtcNow())
            == LicenseStatus.Activated)
        {
            EnterReadyCore();
            return;
        }

        // An unreadable server license file counts the same as a missing one, because
        // ReadServerLicenseSafe swallows every exception.
        var stored = ReadServerLicenseSafe();
        if (stored is null)
        {
            // No license at all — the subscribe screen is the only way in.
            Phase = LicensePhase.Expired;
            await ShowSubscribeAsync();
            return;
        }
        ApplyPhase(stored);
        if (Phase == LicensePhase.Expired)
        {
            await ShowSubscribeAsync();
            return;
        }

        EnterReadyCore();
        // A periodic refresh while the cabinet stays open, so the trial banner and the
        // downgrade follow the SERVER.
        _ = RefreshServerLicenseAsync();
    }

    private ServerLicense? ReadServerLicenseSafe()
    {
        try { return ServerLicenseStore.Read(_paths.DatabasePath); }
        catch (Exception) { return null; }
    }

    private void ApplyPhase(ServerLicense license)
    {
        Phase = ServerLicenseState.Phase(license, _clock.GetUtcNow());
        // No day count from the license shows as 0 days.
        DaysLeft = ServerLicenseState.DaysLeft(license, _clock.GetUtcNow()) ?? 0;
        ShowTrialBar = Phase == LicensePhase.Trial;
    }

    private void ApplyServerInfo(LicenseInfo info)
    {
        // Any status outside the three known ones becomes None, which is not Expired and so does
        // not send the shop to subscribe.
        Phase = info.Status switch
        {
            LicenseAccountStatus.Trial => LicensePhase.Trial,
            LicenseAccountStatus.Active => LicensePhase.Active,
            LicenseAccountStatus.Expired => LicensePhase.Expired,
            _ => LicensePhase.None,
        };
        DaysLeft = info.DaysLeft ?? 0;
        ShowTrialBar = Phase == LicensePhase.Trial;
        // A token that fails to install is ignored. The phase already applied above stays, and the
        // stored license file keeps its previous content.
        if (info.Token is not null)
        {
            try { ServerLicenseStore.Install(_paths.DatabasePath, info.Token); }
            catch (InvalidDataException) { /* an unusable response — keep the existing license */ }
        }
    }

    private void EnterReadyCore()
    {
        // Stage must be Ready before EnterReady. The refresh loop exits on any other stage.
        Stage = StartupStage.Ready;
        EnterReady();
    }

    private void SaveBearerToken(string token)
    {
        _bearerToken = token;
        // The in-memory token is kept even when saving fails, so the rest of this session still
        // works.
        try { SessionStore.Save(token); }
        catch (Exception) { /* a storage problem must not block the flow */ }
    }

    private static bool IsValidEmail(string email)
    {
        var at = email.IndexOf('@');
        return at > 0 && email.IndexOf('.', at + 1) > at + 1;
    }

    /// <summary>رمز جديد يُرسَل إلى بريد وينتظره على شاشة التحقق.</summary>
    private async Task SendEmailAsync()
    {
        var email = Signup.Email?.Trim() ?? string.Empty;
        if (!IsValidEmail(email))
        {
            Signup.Error = "أدخل بريدًا إلكترونيًا صحيحًا";
            return;
        }
        Signup.Error = null;
        Signup.IsBusy = true;
        try
        {
            var sent = await LicenseApi.SendEmailCodeAsync(email, CancellationToken.None);
            if (!sent.Sent)
            {
                Signup.Error = sent.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            // The verify screen is reset for the new email before the stage switches, and the
            // resend countdown starts after it.
            VerifyCode.Email = email;
            VerifyCode.Code = string.Empty;
            VerifyCode.Error = null;
            Stage = StartupStage.VerifyCode;
            StartResendCountdown();
        }
        finally
        {
            Signup.IsBusy = false;
        }
    }

    /// <summary>Opens the browser sign-in when an OAuth client is configured; otherwise says so
    /// plainly — never a silent failure.</summary>
    private async Task GoogleAsync()
    {
        // When Google sign-in is not configured, no browser opens and the user is pointed to
        // email.
        if (!GoogleAuth.IsConfigured)
        {
            Signup.Error = "الدخول بـ Google غير متاح بعد، استعمل البريد";
            return;
        }
        Signup.Error = null;
        Signup.IsBusy = true;
        try
        {
            var result = await GoogleSignIn.SignInAsync(CancellationToken.None);
            // Both Ok and an id token are required. The id token is then exchanged at the server
            // for the bearer token.
            if (!result.Ok || result.IdToken is null)
            {
                Signup.Error = result.Error ?? "الدخول بـ Google غير متاح بعد، استعمل البريد";
                return;
            }
            var verified = await LicenseApi.SignInWithGoogleAsync(result.IdToken, CancellationToken.None);
            if (!verified.Ok || verified.Token is null)
            {
                Signup.Error = verified.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            SaveBearerToken(verified.Token);
            // Google sign-in skips the code step and goes straight to naming the store.
            Stage = StartupStage.StoreName;
        }
        finally
        {
            Signup.IsBusy = false;
        }
    }

    private async Task VerifyAsync()
    {
        var code = (VerifyCode.Code ?? string.Empty).Trim();
        // Exactly six characters in the ASCII range '0' to '9'. For example, "١٢٣٤٥٦" is six
        // Arabic-Indic digits and is rejected.
        if (code.Length != 6 || code.Any(c => c < '0' || c > '9'))
        {
            VerifyCode.Error = "الرمز يجب أن يكون 6 أرقام";
            return;
        }
        VerifyCode.Error = null;
        VerifyCode.IsBusy = true;
        try
        {
            var verified = await LicenseApi.VerifyEmailAsync(VerifyCode.Email, code, CancellationToken.None);
            if (!verified.Ok || verified.Token is null)
            {
                VerifyCode.Error = verified.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            SaveBearerToken(verified.Token);
            // The countdown has no purpose once verified, so it is stopped.
            _resendCts?.Cancel();
            Stage = StartupStage.StoreName;
        }
        finally
        {
            VerifyCode.IsBusy = false;
        }
    }

    /// <summary>رمز جديد؛ يحترم مهلة إعادة الإرسال.</summary>
    private async Task ResendAsync()
    {
        // Repeats the command's CanExecute rule in case the command is invoked while it is
        // disabled.
        if (!VerifyCode.CanResend)
        {
            return;
        }
        VerifyCode.IsBusy = true;
        try
        {
            var result = await LicenseApi.SendEmailCodeAsync(VerifyCode.Email, CancellationToken.None);
            if (!result.Sent)
            {
                VerifyCode.Error = result.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            VerifyCode.Error = null;
            StartResendCountdown();
        }
        finally
        {
            VerifyCode.IsBusy = false;
        }
    }

    /// <summary>من دون أي حفظ — يعود إلى شاشة البريد.</summary>
    private Task ChangeEmailAsync()
    {
        // Stops the countdown. The stage change alone sends nothing and saves nothing.
        _resendCts?.Cancel();
        VerifyCode.Error = null;
        Stage = StartupStage.Signup;
        return Task.CompletedTask;
    }

    private void StartResendCountdown()
    {
        // Cancelling first stops two loops from both decrementing the same counter. Resend opens
        // after 45 one-second ticks.
        _resendCts?.Cancel();
        _resendCts = new CancellationTokenSource();
        VerifyCode.ResendSeconds = 45;
        _ = RunResendCountdownAsync(_resendCts.Token);
    }

    private async Task RunResendCountdownAsync(CancellationToken token)
    {
        try
        {
            while (VerifyCode.ResendSeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), token);
                // Checked after each delay, so a cancelled countdown never decrements again.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                VerifyCode.ResendSeconds--;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>يسمّي المحل ويبدأ التجربة.</summary>
    private async Task StartStoreAsync()
    {
        var name = StoreName.StoreName?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            StoreName.Error = "أدخل اسم المحل";
            return;
        }
        StoreName.Error = null;
        StoreName.IsBusy = true;
        try
        {
            var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
            // Bearer lookup order is memory, then storage, then empty string. With an empty string
            // the server decides the outcome.
            var bearer = _bearerToken ?? SessionStore.Load() ?? string.Empty;
            var created = await LicenseApi.StartStoreAsync(name, fingerprint, bearer, CancellationToken.None);
            // Success needs all three fields together. A partial answer is treated as a refusal.
            if (!created.Ok || created.Token is null || created.EncodedLicense is null)
            {
                // A used trial routes to subscribe with prices loaded first, so the plans show on
                // arrival.
                if (created.TrialAlreadyUsed)
                {
                    // The shop's trial already ran: the subscribe screen is
                    // the only way in.
                    await LoadPricesIfNeededAsync();
                    StoreName.Error = null;
                    Stage = StartupStage.Subscribe;
                    return;
                }
                StoreName.Error = created.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            // The token is saved before the license is installed. If installing fails, the token
            // stays saved.
            SaveBearerToken(created.Token);
            try
            {
                // The server license lives at a path derived from the database path.
                ServerLicenseStore.Install(_paths.DatabasePath, created.EncodedLicense);
            }
            catch (InvalidDataException)
            {
                StoreName.Error = "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            // The create form starts empty for the shop's new database password.
            CreateDatabase.Password = string.Empty;
            CreateDatabase.ConfirmPassword = string.Empty;
            CreateDatabase.Error = null;
            StoreName.Error = null;
            Stage = StartupStage.CreateDatabase; // الخطوة الثانية قائمة بذاتها
        }
        finally
        {
            StoreName.IsBusy = false;
        }
    }

    /// <summary>"اشترك" — stops any pending poll, loads the prices and shows the subscribe
    /// screen.</summary>
    private async Task SubscribeAsync()
    {
        // Stops the pending poll so it cannot route the user away from the subscribe screen.
        _pendingCts?.Cancel();
        await LoadPricesIfNeededAsync();
        Stage = StartupStage.Subscribe;
    }

    private Task ShowSubscribeAsync() => SubscribeAsync();

    /// <summary>Loads the price list once per session — a retry after a fetch failure asks
    /// again instead of showing nothing; the load says so when it cannot.</summary>
    private async Task LoadPricesIfNeededAsync()
    {
        // Null Prices means not loaded yet. A failed fetch leaves it null so the next call asks
        // again, and a loaded list is never fetched again by this instance.
        if (Subscribe.Prices is not null)
        {
            return;
        }
        Subscribe.IsBusy = true;
        try
        {
            var result = await LicenseApi.GetPricesAsync(CancellationToken.None);
            if (result.Ok && result.Prices is not null)
            {
                Subscribe.Prices = result.Prices;
                Subscribe.Error = null;
                return;
            }
            Subscribe.Error = result.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
        }
        finally
        {
            Subscribe.IsBusy = false;
        }
    }

    /// <summary>Submits the receipt for the chosen plan: the request carries the
    /// token when one exists and the device fingerprint; a refusal is said plainly instead
    /// of faking success.</summary>
    private async Task SubmitPaymentAsync()
    {
        var reference = (Subscribe.Reference ?? string.Empty).Trim();
        var receipt = Subscribe.Receipt;
        // Reference is checked before the receipt, so only one error shows at a time.
        if (reference.Length == 0)
        {
            Subscribe.Error = "أدخل رقم العملية";
            return;
        }
        if (receipt is null || receipt.Length == 0)
        {
            Subscribe.Error = "اختر صورة الإشعار";
            return;
        }
        // With no plan chosen, yearly is assumed. A receipt without a file name is sent as
        // "receipt.png".
        var plan = Subscribe.Plan ?? "yearly";
        var receiptFileName = Subscribe.ReceiptFileName ?? "receipt.png";
        Subscribe.Error = null;
        Subscribe.IsBusy = true;
        try
        {
            var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
            var bearer = _bearerToken ?? SessionStore.Load() ?? string.Empty;
            var submitted = await LicenseApi.SubmitPaymentAsync(
                plan, reference, receipt, receiptFileName, fingerprint, bearer, CancellationToken.None);
            if (!submitted.Ok)
            {
                Subscribe.Error = submitted.Error ?? "حدث خطأ غير متوقع، ولم يُحفظ شيء";
                return;
            }
            // Any plan other than "monthly" is labeled yearly.
            Pending.PlanLabel = plan == "monthly" ? "شهري" : "سنوي";
            Pending.Reference = reference;
            Pending.AmountText = AmountTextFor(plan);
            Pending.IsTrialActive = Phase == LicensePhase.Trial;
            Pending.Error = null;
            Subscribe.Error = null;
            Stage = StartupStage.Pending;
            // Fire-and-forget. PollPendingAsync cancels any earlier poll before starting.
            _ = PollPendingAsync();
        }
        finally
        {
            Subscribe.IsBusy = false;
        }
    }

    private string AmountTextFor(string plan)
    {
        var prices = Subscribe.Prices;

        // No price list yet (the fetch failed) — show nothing, never a fabricated amount.
        if (prices is null)
        {
            return string.Empty;
        }
        var piasters = plan == "monthly"
            ? prices.MonthlyPiasters
            : prices.YearlyPiasters;

        return Money.FormatPounds(piasters) + " ج.س";
    }

    /// <summary>Polls the SERVER (the license record) every minute while the pending screen
    /// shows — never the shop database; ACTIVE installs the new license and enters the app.</summary>
    private async Task PollPendingAsync()
    {
        // Replacing the token stops an earlier poll, so only one poll runs at a time.
        _pendingCts?.Cancel();
        _pendingCts = new CancellationTokenSource();
        var token = _pendingCts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The first check comes a full interval after submitting, not immediately.
                await Task.Delay(PendingCheckInterval, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
                var bearer = _bearerToken ?? SessionStore.Load() ?? string.Empty;
                // Passing the loop's token lets a cancel abort a request that is still in flight.
                var result = await LicenseApi.GetLicenseAsync(fingerprint, bearer, token);
                if (!result.Ok || result.Info is null)
                {
                    // No answer is not bad news — keep waiting.
                    continue;
                }
                var info = result.Info;
                // ApplyServerInfo installs the new token before routing. EnterAfterSessionAsync
                // then reads that stored license, so this order is required.
                if (info.Status == LicenseAccountStatus.Active)
                {
                    ApplyServerInfo(info);
                    await EnterAfterSessionAsync();
                    return;
                }
                // A trial approval keeps polling and only refreshes the days and the trial flag on
                // the pending screen.
                if (info.Status == LicenseAccountStatus.Trial)
                {
                    // Approved as a trial while the shop waits — the bar takes the days.
                    ApplyServerInfo(info);
                    Pending.IsTrialActive = Phase == LicensePhase.Trial;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Re-checks the SERVER-issued trial/subscription state while the cabinet is
    /// open — over the stored bearer token. Each fetched record is installed
    /// into the license file, and an expired result routes to subscribe.</summary>
    private async Task RefreshServerLicenseAsync()
    {
        _licenseRefreshCts?.Cancel();
        _licenseRefreshCts = new CancellationTokenSource();
        var token = _licenseRefreshCts.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(LicenseCheckInterval, token);
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Leaving Ready ends the loop. The next sign-in starts a new one through
                // EnterAfterSessionAsync.
                if (Stage != StartupStage.Ready)
                {
                    return; // the cabinet closed — the next sign-in re-checks
                }
                var fingerprint = DeviceFingerprint.Compute(_machine.MachineGuid());
                var bearer = _bearerToken ?? SessionStore.Load() ?? string.Empty;
                var result = await LicenseApi.GetLicenseAsync(fingerprint, bearer, token);
                if (!result.Ok || result.Info is null)
                {
                    continue; // no answer is not bad news — keep working on the last reading
                }
                // Phase is updated from the server even if the token inside could not be
                // installed. An Expired answer leaves the cabinet for the subscribe screen.
                ApplyServerInfo(result.Info);
                if (Phase == LicensePhase.Expired)
                {
                    await LoadPricesIfNeededAsync();
                    Stage = StartupStage.Subscribe;
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The subscribe screen's back button — routes exactly like a fresh sign-in.</summary>
    private Task BackFromSubscribeAsync() => EnterAfterSessionAsync();

    /// <summary>
    /// The poll is cancelled before re-routing, so it cannot change the stage afterwards.
    /// </summary>
    private async Task BackFromPendingAsync()
    {
        _pendingCts?.Cancel();
        await EnterAfterSessionAsync();
    }

    /// <summary>"لدي رمز تفعيل" — straight from the signup screen, with this device's
    /// fingerprint for OFFLINE codes (no internet at all) and no prices round-trip.
    /// The fingerprint is computed, never invented.</summary>
    private Task OpenActivationAsync()
    {
        // If the fingerprint cannot be computed, the activation screen still opens, just with an
        // empty fingerprint.
        try
        {
            Activation.DeviceFingerprint =
                DeviceFingerprint.Compute(_machine.MachineGuid());
        }
        catch (Exception)
        {
            Activation.DeviceFingerprint = string.Empty;
        }
        Signup.Error = null;
        Stage = StartupStage.Activation;
        return Task.CompletedTask;
    }

    /// <summary>Invoked once an update is installed, so the host can close the app.</summary>
    public System.Action? ExitForUpdate { get; set; }

    /// <summary>Injects the platform file picker for the Excel import.</summary>
    public void SetFilePicker(IFilePicker picker)
    {
        _filePicker = picker ?? throw new ArgumentNullException(nameof(picker));
    }

    /// <summary>Reads image bytes through the injected picker, if any — the cabinet is
    /// never handed a picker object, only the action.</summary>
    private async Task<byte[]?> PickReceiptBytesAsync()
    {
        return await PickFileBytesAsync("صورة الإشعار", new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" });
    }

    private async Task<byte[]?> PickFileBytesAsync(string fileTypeName, string[] patterns)
    {
        // Null means nothing was picked, whether there is no picker or the user cancelled.
        if (_filePicker is null)
        {
            return null;
        }
        var path = await _filePicker.OpenAsync(fileTypeName, patterns);

        return path is null ? null : await _filePicker.ReadAllBytesAsync(path);
    }

    /// <summary>Opens the Excel import inside the «الأصناف» screen.</summary>
    public void OpenExcelImport()
    {
        // Before sign-in the dictionary is empty, so this does nothing.
        if (_screens.TryGetValue("excel", out var screen))
        {
            CurrentScreen = screen;
            LoadCurrentScreen();
        }
    }

    private void CloseExcelImport()
    {
        if (_screens.TryGetValue("catalog", out var screen))
        {
            CurrentScreen = screen;
            LoadCurrentScreen();
        }
    }

    private CancellationTokenSource? _updateLoop;

    /// <summary>Wires the cabinet's updates entry: it checks after a first delay and then
    /// periodically, and a ready release is installed through the coordinator.
    /// A re-entry cancels the previous loop first.
    /// </summary>
    private void WireUpdates(ShopContext context)
    {
        // The previous loop is cancelled before the early return. A re-entry without an update
        // screen still stops the old loop.
        _updateLoop?.Cancel();
        if (!_screens.TryGetValue("update", out var screen)
            || screen is not UpdateViewModel update
            || !_screens.TryGetValue("sale", out var saleScreen)
            || saleScreen is not SaleViewModel sale)
        {
            return;
        }
        // The handler is attached to the newly built UpdateViewModel, since screens are rebuilt on
        // each entry.
        update.UpdateReady += (_, _) =>
        {
            // The install goes through the coordinator, which is handed the sale screen and
            // the database gate.
            var ready = update.LastReady;
            if (ready is null)
            {
                return;
            }
            try
            {
                // The coordinator is created on the first ready update and reused afterwards.
                _updateCoordinator ??= new UpdateInstallCoordinator(
                    sale, context.Gate, UpdateInstaller, _paths.DatabasePath);
                // Removing before adding keeps exactly one Installed subscription, however many
                // ready events arrive.
                _updateCoordinator.Installed -= OnUpdateInstalled;
                _updateCoordinator.Installed += OnUpdateInstalled;
                _updateCoordinator.TryInstall(ready);
            }
            catch (Exception exception)
            {
                update.Error = ErrorMessages.For(exception);
            }
        };
        // One cancellable loop per wire-up; a new wire-up replaces the loop.
        var loopCts = new CancellationTokenSource();
        _updateLoop = loopCts;
        _ = RunUpdateLoopAsync(update, loopCts.Token);
    }

    /// <summary>After an update is installed, asks the host to leave through its own
    /// shutdown path.</summary>
    private void OnUpdateInstalled(object? sender, EventArgs e)
    {
        ExitForUpdate?.Invoke();
    }

    private static async Task RunUpdateLoopAsync(
        UpdateViewModel update, CancellationToken token)
    {
        try
        {
            await Task.Delay(FirstUpdateCheckDelay, token);
            while (!token.IsCancellationRequested)
            {
                // A check is skipped while one is running or an update is already waiting to
                // install.
                if (!update.IsBusy && !update.HasReadyUpdate)
                {
                    await update.CheckNowCommand.ExecuteAsync(null);
                }
                await Task.Delay(UpdateCheckInterval, token);
            }
        }
        catch (OperationCanceledException)
        {
            // The shop closed or the app is going — quiet end, no error to show.
        }
    }

    private Dictionary<string, object?> BuildScreens(ShopContext context)
    {
        var session = context.Session;
        var gate = context.Gate;
        // Every service shares one gate and one session. The whole set is rebuilt per sign-in, so
        // nothing outlives the signed-in user.
        var user = new Brimelor.Client.CurrentUser(
            session.UserId, session.Login, session.DisplayName, session.Role);

        var auth = new LocalAuthService(gate, session);
        var sales = new LocalSalesService(gate, session);
        var catalog = new LocalCatalogService(gate, session);
        var purchases = new LocalPurchasesService(gate, session, _clock);
        var expenses = new LocalExpensesService(gate, session, _clock);
        var cash = new LocalCashService(gate, session, _clock);
        var reports = new LocalReportsService(gate, session, _clock);
        var rate = new LocalDirhamRateService(gate, session);
        var users = new LocalUsersService(gate, session);
        var audit = new LocalAuditService(gate, session, _clock);
        var settings = new LocalStoreSettingsService(gate, session);
        var printing = new LocalPrintingService(gate, settings, null, null);
        var customers = new LocalCustomerService(gate, session);
        var excelImport = new LocalExcelImportService(gate, session, _clock);
        var update = new UpdateService(
            new HttpClient(),
            UpdateEndpoint.BaseUrl,
            CurrentVersion,
            databasePath: _paths.DatabasePath,
            downloadDirectory: Path.Combine(_paths.DataDirectory, "update-downloads"),
            authenticode: new PlatformAuthenticodeCheck());

        return new Dictionary<string, object?>
        {
            ["sale"] = new SaleViewModel(sales, catalog, printing, settings, user, customers),
            ["invoices"] = new InvoiceLookupViewModel(sales, catalog, settings, user),
            ["catalog"] = new CatalogViewModel(catalog, user, OpenExcelImport),
            ["excel"] = new ExcelImportViewModel(excelImport, _filePicker, user, CloseExcelImport),
            ["purchases"] = new PurchasesViewModel(catalog, purchases, rate, user),
            ["expenses"] = new ExpensesViewModel(expenses, rate, user),
            ["cash"] = new CashViewModel(cash, user),
            ["reports"] = new ReportsViewModel(reports, expenses, user),
            ["rate"] = new DirhamRateViewModel(rate, user),
            ["users"] = new UsersViewModel(users, user),
            ["audit"] = new AuditViewModel(audit, users, user),
            ["passwords"] = new PasswordsViewModel(auth, user),
            ["settings"] = new StoreSettingsViewModel(settings, user,
                which => PickFileBytesAsync(which, new[] { "*.png", "*.jpg", "*.jpeg" })),
            ["update"] = new UpdateViewModel(update),
        };
    }

    private void EnterReady()
    {
        var context = Context!;
        // An injected idle lock wins; otherwise the default timeout is used.
        var idleLock = _idleLock ?? new IdleLock(_clock, IdleLock.DefaultTimeout);
        var shell = new ShellViewModel(context, idleLock);

        // Signing out from the cabinet returns to the sign-in screen in-process — no
        // second database connection is ever opened.
        shell.SignedOut += (_, _) => ReturnToSignIn();

        Shell = shell;
        // Screens must exist before WireUpdates, which looks up "update" and "sale".
        _screens = BuildScreens(context);
        WireUpdates(context);

        // Opens on the first menu entry. An entry with no screen is shown as itself.
        ActiveNavItem = Shell.Menu.FirstOrDefault();
        CurrentScreen = _screens.TryGetValue(ActiveNavItem?.Key ?? string.Empty, out var screen)
            ? screen
            : ActiveNavItem;
    }

    /// <summary>The cabinet's sign-out path: back to the own named sign-in. The
    /// shop's single database is still open, so no second connection is ever opened.</summary>
    public void ReturnToSignIn()
    {
        // Every background loop is stopped so none can act for the signed-out user.
        _updateLoop?.Cancel();
        _updateLoop = null;
        _pendingCts?.Cancel();
        _pendingCts = null;
        _licenseRefreshCts?.Cancel();
        _licenseRefreshCts = null;
        _resendCts?.Cancel();
        _resendCts = null;
        // The coordinator watches this session's sale screen; the next session builds its own.
        _updateCoordinator = null;
        // Only the session state is dropped. _database and _gate stay open for the next sign-in.
        Context = null;
        Shell = null;
        _screens = new Dictionary<string, object?>();
        ActiveNavItem = null;
        CurrentScreen = null;

        SignIn.Login = string.Empty;
        SignIn.Password = string.Empty;
        SignIn.Error = null;
        ShowTrialBar = false;

        Stage = StartupStage.SignIn;
    }

    /// <summary>Loads a screen's own list each time it is shown.</summary>
    private async void LoadCurrentScreen()
    {
        // Screens without their own load step are shown as they are.
        if (CurrentScreen is not IScreenLoad screen)
        {
            return;
        }
        // Because this method is async void, every exception is caught here so none escapes to the
        // UI dispatcher.
        try
        {
            await screen.LoadAsync();
        }
        catch (Exception)
        {
            // The screen already shows its own error text.
        }
    }

    // Shows the chosen menu entry's screen, or the entry itself when it has none.
    partial void OnActiveNavItemChanged(NavItem? value)
    {
        CurrentScreen = value is null
            ? null
            : _screens.TryGetValue(value.Key, out var screen) ? screen : value;
        LoadCurrentScreen();
    }
}
