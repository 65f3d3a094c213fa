// Stand-in for the maker's licence, activation and account server, for Google's sign-in pages and
// for the update feed, none of which can be reached here. It listens on 127.0.0.1 only.
// - Every licence, activation and account call is REFUSED: 403 with {"error":"refused","message":..},
//   the shape the program's clients read. Nothing here issues a licence, a token or a trial.
// - Google is played only as far as the program's loopback flow needs: /google/authorize redirects
//   back to the given redirect_uri with a code and the state, /google/token answers an id token.
// - /updates/releases/latest is the file "latest" in the folder given as --feed (404 without one).
// Run: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080 --feed /some/folder
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var feed = app.Configuration["feed"];
const string Refusal = "خادم الترخيص البديل يرفض كل طلب؛ لا ترخيص يصدر هنا";

IResult Refuse() => Results.Json(new { error = "refused", message = Refusal }, statusCode: StatusCodes.Status403Forbidden);

foreach (var path in new[] { "activate", "auth/email/code", "auth/email/verify", "auth/google", "stores", "payments" })
{
    app.MapPost("/api/v1/" + path, Refuse);
}

app.MapGet("/api/v1/prices", Refuse);
app.MapGet("/api/v1/license", Refuse);

app.MapGet("/google/authorize", (string redirect_uri, string state) =>
    Results.Redirect($"{redirect_uri}?code={Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16))}&state={Uri.EscapeDataString(state)}"));
app.MapPost("/google/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    return Results.Json(new { id_token = "stand-in." + form["code"] });
});

app.MapGet("/updates/releases/latest", () =>
    feed is not null && File.Exists(Path.Combine(feed, "latest"))
        ? Results.File(Path.Combine(Path.GetFullPath(feed), "latest"), "application/json")
        : Results.NotFound());

app.Run();
