/*
 * Runs every LicenseApiClient call against canned replies. A success body parses into each result
 * shape, and a refusal carries the server's message. A 409 trial_used sets its own flag. A network
 * failure or a body without a message gives the program's own error sentence.
 */
using System.Net;
using Brimelor.App;

namespace Brimelor.Tests.App;

public class LicenseApiClientTests
{
    /// <summary>
    /// The base URI has no trailing slash, yet later requests still land under api/v1/.
    /// </summary>
    private static LicenseApiClient Client(StubHandler handler) =>
        new(new HttpClient(handler), new Uri("http://127.0.0.1:9/api/v1"));

    private static StubHandler Answering(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(json) });

    [Fact]
    public async Task Success_shapes_parse_with_the_bearer_token_sent()
    {
        // One body holds every field, so each call's success shape can parse from the same reply.
        var handler = Answering("""{"token":"t1","license":"L","paymentId":"p1","monthlyUsd":10,"yearlyUsd":100,"usdToPiasters":60000,"status":"trial","daysLeft":7}""");
        var client = Client(handler);
        Assert.True((await client.SendEmailCodeAsync("a@b.test", default)).Sent);
        Assert.Equal("t1", (await client.VerifyEmailAsync("a@b.test", "123456", default)).Token);
        Assert.Equal("t1", (await client.SignInWithGoogleAsync("id", default)).Token);
        var store = await client.StartStoreAsync("Nile", "fp", "bearer-1", default);
        Assert.Equal((true, "t1", "L"), (store.Ok, store.Token, store.EncodedLicense));
        Assert.Equal("Bearer bearer-1", handler.Requests[^1].Headers.Authorization!.ToString());
        // Prices are converted with the given rate: 100 USD × 60,000 piasters = 6,000,000.
        Assert.Equal(6_000_000, (await client.GetPricesAsync(default)).Prices!.YearlyPiasters);
        Assert.Equal("p1", (await client.SubmitPaymentAsync("yearly", "R1", [1, 2], "r.png", "fp", "b", default)).PaymentId);
        var license = await client.GetLicenseAsync("fp", "b", default);
        Assert.Equal((LicenseAccountStatus.Trial, 7), (license.Info!.Status, license.Info.DaysLeft));
        // The license call sends the fingerprint as a query string.
        Assert.Equal("http://127.0.0.1:9/api/v1/license?deviceFingerprint=fp", handler.Requests[^1].RequestUri!.ToString());
    }

    [Fact]
    public async Task Refusal_gives_the_servers_message_and_a_used_trial_is_flagged()
    {
        var client = Client(StubHandler.Refusing("no trial"));
        Assert.Equal("no trial", (await client.SendEmailCodeAsync("a@b.test", default)).Error);
        Assert.Equal("no trial", (await client.GetLicenseAsync("fp", "b", default)).Error);

        // A 409 status with error trial_used is flagged apart from other refusals, and it still
        // counts as a failure.
        var used = await Client(Answering("""{"error":"trial_used","message":"used"}""", HttpStatusCode.Conflict))
            .StartStoreAsync("Nile", "fp", "b", default);
        Assert.True(used.TrialAlreadyUsed);
        Assert.False(used.Ok);
    }

    [Fact]
    public async Task Network_failure_or_a_body_without_a_message_gives_the_programs_sentence()
    {
        // The handler throws instead of answering, as when the network is down.
        var down = Client(new StubHandler(_ => throw new HttpRequestException("down")));
        Assert.Equal(Strings.UnexpectedError, (await down.VerifyEmailAsync("a@b.test", "123456", default)).Error);
        Assert.Equal(Strings.UnexpectedError, (await down.GetPricesAsync(default)).Error);
        // An HTML body with status 502 has no message to show.
        var bare = Client(Answering("<html>", HttpStatusCode.BadGateway));
        Assert.Equal(Strings.UnexpectedError, (await bare.SubmitPaymentAsync("monthly", "R", [1], "r.png", "fp", "b", default)).Error);
    }
}
