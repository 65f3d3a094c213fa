using System.Web;
using Brimelor.App;

namespace Brimelor.Tests.App;

public class AccountScreensTests
{
    [Fact]
    public async Task Activation_refuses_an_empty_code_shows_the_servers_refusal_and_rejects_an_unsigned_offline_licence()
    {
        // With no shop created, the startup flow begins on its account stages.
        using var folder = new TempShop(create: false);
        var startup = Startup.Create(folder);
        await startup.InitializeAsync();
        await startup.Signup.OpenActivationCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.Activation, startup.Stage);

        // A code made only of spaces counts as empty.
        startup.Activation.ActivationCode = "  ";
        await startup.Activation.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(Strings.ActivationCodeRequired, startup.Activation.Error);

        // A plain code is sent to the server, and its refusal text appears verbatim.
        startup.Activation.ActivationCode = "LIVE-CODE-1";
        await startup.Activation.ActivateCommand.ExecuteAsync(null);
        Assert.Equal("refused here", startup.Activation.Error);

        // The offline form is the prefix followed by the base64 of the licence JSON. This licence
        // is shaped for the fixed test machine but is still rejected as invalid.
        var offline = OfflineActivationCode.Prefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(Startup.UnsignedLicense()));
        startup.Activation.ActivationCode = offline;
        await startup.Activation.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(Strings.ActivationCodeInvalid, startup.Activation.Error);
        Assert.Equal(StartupStage.Activation, startup.Stage);
        // A rejected licence writes no licence file beside the shop.
        Assert.False(File.Exists(Path.Combine(folder.Folder, "shop.db.license")));
    }

    [Fact]
    public async Task Signup_checks_the_email_locally_then_shows_the_servers_refusal()
    {
        using var folder = new TempShop(create: false);
        var startup = Startup.Create(folder);
        await startup.InitializeAsync();
        // The email check happens locally; the second address below passes it and goes to the
        // server.
        startup.Signup.Email = "not-an-email";
        await startup.Signup.SendEmailCommand.ExecuteAsync(null);
        Assert.Equal(Strings.EmailRequired, startup.Signup.Error);

        startup.Signup.Email = "owner@shop.test";
        await startup.Signup.SendEmailCommand.ExecuteAsync(null);
        Assert.Equal("refused here", startup.Signup.Error);
        Assert.Equal(StartupStage.Signup, startup.Stage);

        // Without a client id Google is not offered.
        await startup.Signup.GoogleCommand.ExecuteAsync(null);
        Assert.Equal(Strings.GoogleNotAvailable, startup.Signup.Error);
    }

    [Fact]
    public async Task Store_name_and_subscription_payment_end_in_the_servers_refusal()
    {
        using var folder = new TempShop(create: false);
        var receipt = Path.Combine(folder.Folder, "receipt.png");
        // Four known bytes are written, so the picked receipt's length can be checked at the end.
        File.WriteAllBytes(receipt, [0x89, 0x50, 0x4E, 0x47]);
        var startup = Startup.Create(folder);
        // The picker returns this file, and the subscribe screen reads it as the payment receipt.
        startup.SetFilePicker(new ChosenFiles(open: receipt));
        await startup.InitializeAsync();

        startup.StoreName.StoreName = " ";
        await startup.StoreName.StartCommand.ExecuteAsync(null);
        Assert.Equal(Strings.StoreNameRequired, startup.StoreName.Error);
        startup.StoreName.StoreName = "Nile";
        await startup.StoreName.StartCommand.ExecuteAsync(null);
        Assert.Equal("refused here", startup.StoreName.Error);

        // The subscribe stage opens even though its server call is refused, and shows that
        // refusal.
        await startup.OpenSubscribeCommand.ExecuteAsync(null);
        Assert.Equal((StartupStage.Subscribe, "refused here"), (startup.Stage, startup.Subscribe.Error));
        startup.Subscribe.SelectMonthlyCommand.Execute(null);
        startup.Subscribe.Reference = "TX-77";
        await startup.Subscribe.PickReceiptCommand.ExecuteAsync(null);
        Assert.Equal(4, startup.Subscribe.Receipt!.Length);
        await startup.Subscribe.SubmitCommand.ExecuteAsync(null);
        Assert.Equal((StartupStage.Subscribe, "refused here"), (startup.Stage, startup.Subscribe.Error));

        // Back before any shop exists leads to the shop-file stages, not into the cabinet.
        await startup.Subscribe.BackCommand.ExecuteAsync(null);
        Assert.Equal(StartupStage.CreateDatabase, startup.Stage);
        Assert.Null(startup.Shell);
    }

    [Fact]
    public async Task Google_loopback_flow_returns_the_id_token_for_the_returned_code()
    {
        // The client id comes from a process-wide environment variable, so the finally block
        // clears it again for the other tests.
        Environment.SetEnvironmentVariable("BRIMELOR_GOOGLE_CLIENT_ID", "client-1");
        try
        {
            var token = new StubHandler(request =>
            {
                var form = HttpUtility.ParseQueryString(request.Content!.ReadAsStringAsync().Result);
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new StringContent($$"""{"id_token":"id-for-{{form["code"]}}-{{form["code_verifier"]!.Length}}"}"""),
                };
            });
            var google = new LoopbackGoogleSignIn(new HttpClient(token))
            {
                // Plays the browser: the authorize page sends the code back to the loopback address.
                OpenBrowser = uri =>
                {
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    Assert.Equal("S256", query["code_challenge_method"]);
                    // The request is not awaited, because SignInAsync is the one listening at the
                    // redirect address. The state is echoed back as the authorize page would.
                    _ = new HttpClient().GetAsync($"{query["redirect_uri"]}?code=c-7&state={query["state"]}");
                },
            };
            var result = await google.SignInAsync(default);
            // The expected token holds code c-7 and a 43-character code verifier.
            Assert.Equal("id-for-c-7-43", result.IdToken);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRIMELOR_GOOGLE_CLIENT_ID", null);
        }
    }
}
