/*
 * Wires up the desktop app at startup and defines the activation and path helpers it depends on.
 * Avalonia calls OnFrameworkInitializationCompleted, which asks AppComposition for a
 * StartupViewModel whose saved session has already been restored. It then creates the main window
 * and hands back the idle lock, a window-bound file picker and a shutdown callback.
 * ActivationClient posts activation requests and turns every transport or server failure into an
 * ActivationResult. OfflineActivationCode decodes a prefixed base64 code into license bytes
 * without any network access. AppPaths fixes where the data directory and database file live.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Brimelor.App.Services;
using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;
using Brimelor.Devices;

namespace Brimelor.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Session restore runs inside this call, so the startup view model has finished
            // restoring before the window is created.
            StartupComposition startup = AppComposition.CreateStartupHost();
            MainWindow window = new() { DataContext = startup.ViewModel };
            window.SetIdleLock(startup.IdleLock);
            // The picker needs the window to exist, so it replaces the default NoFilePicker only
            // after the window is built, and is then passed on to the view model.
            startup.FilePicker = new AvaloniaFilePicker(window);
            startup.ViewModel.SetFilePicker(startup.FilePicker);
            // An update-driven exit shuts the desktop lifetime down with exit code 0.
            startup.ViewModel.ExitForUpdate = () => desktop.Shutdown(0);
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }
}

public static class AppComposition
{
    /// <summary>
    /// Each network client gets its own HttpClient, and all of them share the system clock and one
    /// idle lock, which is returned so the window can drive it.
    /// </summary>
    public static StartupComposition CreateStartupHost()
    {
        AppPaths paths = AppPaths.Default();
        TimeProvider clock = TimeProvider.System;
        WindowsMachineIdentity machine = new();
        ActivationClient activation = new(new HttpClient(), ActivationEndpoint.BaseUrl);

        IdleLock idleLock = new(clock, IdleLock.DefaultTimeout);

        LicenseApiClient licenseClient = new(new HttpClient(), LicenseEndpoint.BaseUrl);
        LicenseSessionStore sessionStore = new(paths, new WindowsDpapiTokenProtector());
        LoopbackGoogleSignIn googleSignIn = new(new HttpClient());

        StartupViewModel startup = new(paths, machine, activation, clock, idleLock: idleLock, licenseApi: licenseClient, sessionStore: sessionStore, googleSignIn: googleSignIn);

        // Best-effort: if restoring the saved session fails for any reason the user simply signs in.
        try
        {
            // This blocks the calling UI thread until restore completes.
            startup.InitializeAsync().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }

        return new StartupComposition(startup, idleLock);
    }

    /// <summary>
    /// A single LocalHostState instance is shared by the host and every local service, so they all
    /// operate on the same in-process state.
    /// </summary>
    public static HostComposition CreateHost(AppPaths paths, IMachineIdentity machine, ActivationClient activation, TimeProvider clock, Argon2Parameters? newDatabaseKdf = null)
    {
        LocalHostState state = new();
        ShopHost host = new(paths, machine, activation, clock, state, newDatabaseKdf);
        return new HostComposition(
            Host: host,
            Auth: new LocalAuthService(state),
            Sales: new LocalSalesService(state),
            Catalog: new LocalCatalogService(state),
            Purchases: new LocalPurchasesService(state, clock),
            Rates: new LocalDirhamRateService(state),
            MainView: new MainView());
    }
}

public sealed record StartupComposition(StartupViewModel ViewModel, IdleLock IdleLock)
{
    /// <summary>
    /// Holds a NoFilePicker until App swaps in the window-backed picker.
    /// </summary>
    public IFilePicker FilePicker { get; set; } = new NoFilePicker();
}

/// <summary>
/// Behaves like a picker whose dialogs are always cancelled: both dialogs yield null, and direct
/// reads or writes throw NotSupportedException.
/// </summary>
internal sealed class NoFilePicker : IFilePicker
{
    public Task<string?> SaveAsync(string suggestedFileName, string extension)
        => Task.FromResult<string?>(null);

    public Task<string?> OpenAsync(string fileTypeName, string[] patterns)
        => Task.FromResult<string?>(null);

    public Task<byte[]> ReadAllBytesAsync(string path)
        => throw new NotSupportedException();

    public Task WriteAllBytesAsync(string path, byte[] content)
        => throw new NotSupportedException();
}

public sealed record HostComposition(
    IShopHost Host,
    IAuthService Auth,
    ISalesService Sales,
    ICatalogService Catalog,
    IPurchasesService Purchases,
    IDirhamRateService Rates,
    MainView MainView) : IDisposable
{
    /// <summary>
    /// Only the host is disposed, and only if it implements IDisposable; the service objects are
    /// not disposed here.
    /// </summary>
    public void Dispose() => (Host as IDisposable)?.Dispose();
}

/// <summary>The activation endpoint used by the desktop client.</summary>
public static class ActivationEndpoint
{
    /// <summary>
    /// Read once when the type initializes; an environment variable overrides the default, and an
    /// invalid value makes the Uri constructor throw. The base must end with a slash for "activate"
    /// to be appended rather than replace the last path segment.
    /// </summary>
    public static Uri BaseUrl { get; } = new(
        Environment.GetEnvironmentVariable("BRIMELOR_LICENSE_URL") ?? "https://licensing.example/api/v1/");
}

public sealed record ActivationResult(bool Succeeded, byte[]? LicenseContent, string? ErrorMessage);

/// <summary>
/// Activation transport only. It never sees the operator password and never persists the submitted code.
/// </summary>
public sealed class ActivationClient
{
    /// <summary>
    /// One budget covers both sending the request and reading the response body.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Caps an accepted license body and also any error body that will be parsed.
    /// </summary>
    private const int MaxLicenseBytes = 64 * 1024;
    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public ActivationClient(HttpClient http, Uri baseUrl)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
    }

    /// <summary>
    /// Input checks throw before the try block, so bad arguments surface as exceptions. Network
    /// failures, timeouts and cancellation all become a failed result with the fixed generic
    /// message.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string activationCode, string deviceFingerprint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(activationCode);
        ArgumentNullException.ThrowIfNull(deviceFingerprint);
        // A code of "  ABC  " is sent as "ABC"; a whitespace-only code fails the length check.
        string trimmed = activationCode.Trim();
        if (trimmed.Length > 200 || trimmed.Length == 0)
            throw new ArgumentException("The activation code must be 1..200 characters after trimming.", nameof(activationCode));
        // Any exception thrown here reaches the caller, because it sits outside the try block.
        DeviceFingerprint.Validate(deviceFingerprint);
        try
        {
            Uri requestUrl = new(_baseUrl, "activate");
            using HttpRequestMessage request = new(HttpMethod.Post, requestUrl);
            string json = System.Text.Json.JsonSerializer.Serialize(
                new { activationCode = trimmed, deviceFingerprint = deviceFingerprint });
            request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(Timeout);
            using HttpResponseMessage response = await _http.SendAsync(request, timeoutCts.Token)
                .ConfigureAwait(false);
            // The whole body is read before its size is checked against MaxLicenseBytes.
            byte[] content = await response.Content.ReadAsByteArrayAsync(timeoutCts.Token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return content.Length <= MaxLicenseBytes
                    ? new ActivationResult(true, content, null)
                    : new ActivationResult(false, null, "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى");
            // A non-success status shows the server's own text only when the body parses as an
            // error object; otherwise the generic message is used.
            return TryParseServerError(content, out string reason)
                ? new ActivationResult(false, null, reason)
                : new ActivationResult(false, null, "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى");
        }
        catch (Exception)
        {
            return new ActivationResult(false, null, "فشل التفعيل؛ تحقق من اتصال الإنترنت وحاول مرة أخرى");
        }
    }

    private static bool TryParseServerError(byte[] content, out string message)
    {
        message = string.Empty;
        if (content.Length > MaxLicenseBytes)
            return false;
        try
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(content);
            System.Text.Json.JsonElement root = document.RootElement;
            // The "error" property must be present, but its value is ignored; only a string
            // "message" is used.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !root.TryGetProperty("error", out _) ||
                !root.TryGetProperty("message", out System.Text.Json.JsonElement payload) ||
                payload.ValueKind != System.Text.Json.JsonValueKind.String)
                return false;
            string? trimmed = payload.GetString()?.Trim();
            // A blank message or one longer than 200 characters after trimming is rejected, so the
            // caller falls back to the generic text.
            if (string.IsNullOrEmpty(trimmed) || trimmed.Length > 200)
                return false;
            message = trimmed;
            return true;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

public static class OfflineActivationCode
{
    public const string Prefix = "BT1-";
    private const int MaxCodeLength = 4096;

    /// <summary>Returns false for any code without the current prefix or bounded base64 payload.</summary>
    public static bool TryDecode(string code, out byte[] license)
    {
        license = [];
        // The 4096-character limit counts the prefix and any whitespace or line breaks.
        if (code is null || !code.StartsWith(Prefix, StringComparison.Ordinal) ||
            code.Length > MaxCodeLength)
            return false;
        // Maps URL-safe base64 back to the standard alphabet and strips line breaks and spaces, so
        // a code pasted across several lines still decodes.
        string normalized = code[Prefix.Length..]
            .Replace('-', '+')
            .Replace('_', '/')
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        // Restores the padding that was dropped: a 6-character payload gets "==" to make 8, and a
        // multiple of 4 gets none. A remainder of 1 gets "===", which FromBase64String rejects.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        try
        {
            license = Convert.FromBase64String(normalized);
            // An empty payload decodes to zero bytes and counts as failure.
            return license.Length != 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

public sealed class AppPaths
{
    public AppPaths(string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(dataDirectory);
        DataDirectory = dataDirectory;
        // The database file name is fixed inside whichever data directory is supplied.
        DatabasePath = Path.Combine(dataDirectory, "shop.db");
    }

    public string DataDirectory { get; }
    public string DatabasePath { get; }

    /// <summary>
    /// The Create option has the platform create the local application data folder if it is
    /// missing; the app's vendor and product subfolders are only combined into the path, not
    /// created.
    /// </summary>
    public static AppPaths Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "GarroVik",
        "Brimelor"));
}
