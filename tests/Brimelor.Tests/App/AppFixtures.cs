using System.Net;
using Brimelor.App;
using Brimelor.Core;

namespace Brimelor.Tests.App;

/// <summary>A machine whose identity the test names.</summary>
public sealed class FixedMachine(string guid = "test-machine") : IMachineIdentity
{
    public string MachineGuid() => guid;
}

/// <summary>An HTTP handler that answers every request through the test's function.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    public static StubHandler Refusing(string message = "refused here") => new(_ =>
        new HttpResponseMessage(HttpStatusCode.Forbidden)
        {
            Content = new StringContent($$"""{"error":"refused","message":"{{message}}"}"""),
        });
}

public static class Startup
{
    /// <summary>The startup view model as AppComposition builds it, on a temporary data folder.</summary>
    public static StartupViewModel Create(TempShop folder, HttpMessageHandler? server = null, TimeProvider? clock = null)
    {
        var handler = server ?? StubHandler.Refusing();
        var paths = new AppPaths(folder.Folder);
        return new StartupViewModel(paths, new FixedMachine(),
            new ActivationClient(new HttpClient(handler), new Uri("http://127.0.0.1:9/api/v1/")),
            clock ?? TimeProvider.System, TempShop.CheapKdf,
            licenseApi: new LicenseApiClient(new HttpClient(handler), new Uri("http://127.0.0.1:9/api/v1/")),
            sessionStore: new LicenseSessionStore(paths, new WindowsDpapiTokenProtector()));
    }

    /// <summary>A well-formed activation licence for this device whose signature is not the issuer's.</summary>
    public static string UnsignedLicense() => $$"""
        {"format":1,"licenseId":"L1","deviceFingerprint":"{{DeviceFingerprint.Compute("test-machine")}}","issuedAt":1700000000000,"expiresAt":null,"signature":"{{Convert.ToBase64String(new byte[64])}}"}
        """;
}
