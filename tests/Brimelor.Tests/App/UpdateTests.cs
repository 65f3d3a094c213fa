/*
 * Tests the update path: checking a release feed and downloading, staging a manifest beside the
 * shop file, and a coordinator that installs a staged release only when no sale is open. The feed
 * is a stub HTTP handler, so no network is used. Small sale and installer classes let the
 * coordinator be driven directly. A successful install clears the staged manifest and disposes the
 * database gate.
 */
using System.Net;
using System.Security.Cryptography;
using Brimelor.App;
using Brimelor.App.Services;
using Brimelor.Core;

namespace Brimelor.Tests.App;

public class UpdateTests
{
    /// <summary>
    /// The running version is 1.0.0, downloads go to a folder beside the shop file, and every
    /// request is answered by the stub handler.
    /// </summary>
    private static UpdateService Service(TempShop folder, StubHandler feed) => new(new HttpClient(feed),
        new Uri("http://127.0.0.1:9/updates"), ReleaseVersion.Parse("1.0.0"), folder.Path,
        Path.Combine(folder.Folder, "update-downloads"), new PlatformAuthenticodeCheck());

    /// <summary>
    /// The hash and packageSize describe a package holding the single byte 1, which the staging
    /// test writes; the manifest is unsigned, so a feed check must reject it.
    /// </summary>
    private static string Manifest(string version = "2.0.0") => $$"""
        {"product":"brimelor-pos","channel":"stable","version":"{{version}}","publishedAtUtc":"2026-12-01T00:00:00Z",
         "sha256":"{{Convert.ToHexStringLower(SHA256.HashData([1]))}}","packageUrl":"https://127.0.0.1/p.nupkg",
         "packageSize":1,"signature":"{{Convert.ToBase64String(new byte[64])}}"}
        """;

    [Fact]
    public async Task Check_reports_no_release_the_feeds_message_an_unsigned_manifest_and_a_network_failure()
    {
        using var folder = new TempShop(create: false);
        async Task<UpdateCheckResult> Check(Func<HttpRequestMessage, HttpResponseMessage> feed) =>
            await Service(folder, new StubHandler(feed)).CheckAndDownloadAsync(default);

        // A 404 means no release, a 503 with a JSON body passes the feed's message through, and a
        // thrown request error becomes a general failure.
        var none = await Check(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.Equal((UpdateOutcome.NoRelease, Strings.UpdateNoRelease), (none.Outcome, none.Message));
        var refused = await Check(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
        {
            Content = new StringContent("""{"error":"maintenance","message":"feed closed"}"""),
        });
        Assert.Equal((UpdateOutcome.ServerError, "feed closed"), (refused.Outcome, refused.Message));
        var unsigned = await Check(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest()) });
        Assert.Equal(UpdateOutcome.Rejected, unsigned.Outcome);
        var down = await Check(_ => throw new HttpRequestException("down"));
        Assert.Equal((UpdateOutcome.Failed, Strings.UpdateFailed), (down.Outcome, down.Message));
        // None of these outcomes leaves a staged manifest behind.
        Assert.False(File.Exists(UpdateStore.PathFor(folder.Path)));
    }

    [Fact]
    public void Staged_manifest_reads_back_and_a_body_that_is_not_one_is_refused()
    {
        using var folder = new TempShop(create: false);
        // Stage parses the body and writes it where PathFor points; MatchesPackage compares a file
        // with the manifest's hash, so changing the one byte breaks the match.
        var manifest = UpdateStore.Stage(folder.Path, System.Text.Encoding.UTF8.GetBytes(Manifest("2.1.0")));
        Assert.Equal(ReleaseVersion.Parse("2.1.0"), manifest.Version);
        var package = Path.Combine(folder.Folder, "p.nupkg");
        File.WriteAllBytes(package, [1]);
        Assert.True(UpdateStore.MatchesPackage(manifest, package));
        File.WriteAllBytes(package, [2]);
        Assert.False(UpdateStore.MatchesPackage(manifest, package));
        UpdateStore.Clear(folder.Path);
        Assert.False(File.Exists(UpdateStore.PathFor(folder.Path)));
        // A JSON body whose fields do not form a manifest is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => UpdateStore.Stage(folder.Path, "{\"product\":1}"u8.ToArray()));
    }

    private sealed class Sale : ISaleActivity
    {
        public bool HasOpenSale { get; set; }
        public event EventHandler? SaleClosed;
        /// <summary>
        /// HasOpenSale is cleared before the event fires, so a handler already sees the sale as
        /// closed.
        /// </summary>
        public void Close()
        {
            HasOpenSale = false;
            SaleClosed?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class Installer : IUpdateInstaller
    {
        public List<string> Applied { get; } = [];
        /// <summary>
        /// Records each package path instead of installing it.
        /// </summary>
        public void Apply(string packagePath, ReleaseManifest manifest) => Applied.Add(packagePath);
    }

    [Fact]
    public async Task Coordinator_waits_for_the_open_sale_and_a_refused_install_keeps_the_shop_open()
    {
        using var services = new ShopServices();
        var manifest = UpdateStore.Stage(services.Shop.Path, System.Text.Encoding.UTF8.GetBytes(Manifest()));
        var ready = new UpdateCheckResult(UpdateOutcome.Ready, Strings.UpdateReady, manifest, "p.nupkg");

        // This copy was not installed by Velopack, so the real installer refuses.
        var refusing = new UpdateInstallCoordinator(new Sale(), services.Gate, new VelopackUpdateInstaller(), services.Shop.Path);
        // The installer's exception reaches the caller, and the gate stays open, so the shop keeps
        // working.
        Assert.Throws<InvalidOperationException>(() => refusing.TryInstall(ready));
        Assert.False(refusing.IsInstalled);
        Assert.True(await services.Gate.RunAsync(db => db.Users.HasUsers()));

        var sale = new Sale { HasOpenSale = true };
        var installer = new Installer();
        var coordinator = new UpdateInstallCoordinator(sale, services.Gate, installer, services.Shop.Path);
        var installed = 0;
        coordinator.Installed += (_, _) => installed++;
        // While a sale is open the install waits as pending, and nothing is applied.
        Assert.False(coordinator.TryInstall(ready));
        Assert.True(coordinator.IsPending);
        Assert.Empty(installer.Applied);

        // Closing the sale runs the pending install once: the package is applied, Installed fires,
        // the staged manifest is removed and the gate is disposed.
        sale.Close();
        Assert.Equal(["p.nupkg"], installer.Applied);
        Assert.Equal(1, installed);
        Assert.False(File.Exists(UpdateStore.PathFor(services.Shop.Path)));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => services.Gate.RunAsync(db => db.Users.HasUsers()));
    }
}
