using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Brimelor.Core;

namespace Brimelor.App;

public sealed record GoogleSignInResult(bool Ok, string? IdToken, string? Error);

/// <summary>Signs in with a Google account and hands back its id token.</summary>
public interface IGoogleSignIn
{
    Task<GoogleSignInResult> SignInAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Google's OAuth settings. None ship with the program: the client id and, to point the flow
/// elsewhere, the endpoints come from <c>BRIMELOR_GOOGLE_CLIENT_ID</c>,
/// <c>BRIMELOR_GOOGLE_AUTHORIZE_URL</c> and <c>BRIMELOR_GOOGLE_TOKEN_URL</c>.
/// </summary>
public static class GoogleAuth
{
    public static string? ClientId => Environment.GetEnvironmentVariable("BRIMELOR_GOOGLE_CLIENT_ID");

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);

    public static Uri AuthorizeUrl => new(
        Environment.GetEnvironmentVariable("BRIMELOR_GOOGLE_AUTHORIZE_URL") ?? "https://accounts.google.com/o/oauth2/v2/auth");

    public static Uri TokenUrl => new(
        Environment.GetEnvironmentVariable("BRIMELOR_GOOGLE_TOKEN_URL") ?? "https://oauth2.googleapis.com/token");
}

/// <summary>
/// The installed-app OAuth flow with PKCE: the browser opens Google's authorize page, the answer
/// comes back to a one-time listener on 127.0.0.1, and the code is exchanged for the id token.
/// </summary>
public sealed class LoopbackGoogleSignIn : IGoogleSignIn
{
    private static readonly TimeSpan WaitForBrowser = TimeSpan.FromMinutes(5);
    private readonly HttpClient _http;

    public LoopbackGoogleSignIn(HttpClient http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>Opens the browser; a test or another shell may replace it.</summary>
    public Action<Uri> OpenBrowser { get; set; } = uri =>
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    public async Task<GoogleSignInResult> SignInAsync(CancellationToken cancellationToken)
    {
        if (!GoogleAuth.IsConfigured)
        {
            return new GoogleSignInResult(false, null, Strings.GoogleNotAvailable);
        }

        try
        {
            var verifier = OAuthPkce.NewVerifier();
            var state = OAuthPkce.NewVerifier();
            var redirect = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(redirect);
            listener.Start();

            OpenBrowser(new Uri(GoogleAuth.AuthorizeUrl + "?" + Query(new()
            {
                ["client_id"] = GoogleAuth.ClientId!,
                ["redirect_uri"] = redirect,
                ["response_type"] = "code",
                ["scope"] = "openid email",
                ["code_challenge"] = OAuthPkce.Challenge(verifier),
                ["code_challenge_method"] = "S256",
                ["state"] = state,
            })));

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(WaitForBrowser);
            var context = await listener.GetContextAsync().WaitAsync(wait.Token).ConfigureAwait(false);
            var code = context.Request.QueryString["code"];
            var returnedState = context.Request.QueryString["state"];
            context.Response.StatusCode = 200;
            context.Response.Close();
            if (code is null || returnedState != state)
            {
                return new GoogleSignInResult(false, null, Strings.GoogleNotAvailable);
            }

            using var exchange = await _http.PostAsync(GoogleAuth.TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = GoogleAuth.ClientId!,
                ["code"] = code,
                ["code_verifier"] = verifier,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirect,
            }), wait.Token).ConfigureAwait(false);
            using var body = JsonDocument.Parse(await exchange.Content.ReadAsStringAsync(wait.Token).ConfigureAwait(false));
            return exchange.IsSuccessStatusCode
                && body.RootElement.TryGetProperty("id_token", out var idToken)
                && idToken.GetString() is { Length: > 0 } token
                ? new GoogleSignInResult(true, token, null)
                : new GoogleSignInResult(false, null, Strings.GoogleNotAvailable);
        }
        catch (Exception exception) when (exception is HttpListenerException or HttpRequestException
            or OperationCanceledException or JsonException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return new GoogleSignInResult(false, null, Strings.GoogleNotAvailable);
        }
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string Query(Dictionary<string, string> values) =>
        string.Join('&', values.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
}
