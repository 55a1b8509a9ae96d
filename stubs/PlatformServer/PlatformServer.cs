// Stand-in for the Aldania platform server: it keeps the diagnostics reports it receives in a
// folder and answers the licensing routes as an unpaid account would. It issues no tokens.
using System.Collections.Concurrent;
using System.Text.Json;

public static class PlatformServer
{
    /// <summary>
    /// Runs the stand-in. Settings: ReportsDirectory (default ./platform-reports) and urls
    /// (default http://127.0.0.1:5080).
    /// </summary>
    public static Task Main(string[] args) => Create(args).RunAsync();

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (port 0 picks a free port); the bound address
    /// is in the returned app's Urls.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string reportsDirectory, string url = "http://127.0.0.1:0")
    {
        var app = Create(["--urls", url, "--ReportsDirectory", reportsDirectory]);
        await app.StartAsync();
        return app;
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var app = builder.Build();
        var reports = Path.GetFullPath(app.Configuration["ReportsDirectory"] ?? "platform-reports");
        var sessions = new ConcurrentDictionary<string, string>();

        async Task<IResult> Store(HttpRequest request, string kind)
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            await Save(kind, body.RootElement.GetRawText());
            return Results.Accepted();
        }

        async Task Save(string kind, string json)
        {
            // Written beside the folder, then moved in, so that a report appears in it whole.
            var folder = Directory.CreateDirectory(Path.Combine(reports, kind)).FullName;
            var name = $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json";
            var partial = Path.Combine(reports, name + ".partial");
            await File.WriteAllTextAsync(partial, json);
            File.Move(partial, Path.Combine(folder, name));
        }

        app.MapPost("/diagnostics/crashes", (HttpRequest request) => Store(request, "crashes"));
        app.MapPost("/diagnostics/errors", (HttpRequest request) => Store(request, "errors"));
        app.MapPost("/diagnostics/bugs", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var images = new List<object>();
            foreach (var file in form.Files)
            {
                using var content = new MemoryStream();
                await file.CopyToAsync(content);
                images.Add(new { file.FileName, file.ContentType, Content = content.ToArray() });
            }
            await Save("bugs", JsonSerializer.Serialize(
                new { Description = form["description"].ToString(), Severity = form["severity"].ToString(), Images = images },
                JsonSerializerOptions.Web));
            return Results.Accepted();
        });

        app.MapPost("/licensing/license/create-checkout-session", (CheckoutRequest request, HttpRequest http) =>
        {
            if (string.IsNullOrWhiteSpace(request.Email) || request.BillingInterval is not ("monthly" or "yearly"))
            {
                return Results.BadRequest(new { error = "An email and a billing interval of monthly or yearly are required." });
            }
            var sessionId = Guid.NewGuid().ToString("N");
            sessions[sessionId] = request.Email;
            return Results.Ok(new { url = $"{http.Scheme}://{http.Host}/checkout/{sessionId}", sessionId });
        });
        app.MapGet("/checkout/{sessionId}", (string sessionId) => sessions.TryGetValue(sessionId, out var email)
            ? Results.Text($"Checkout {sessionId} for {email}: this stand-in takes no payments.")
            : Results.NotFound());
        app.MapGet("/licensing/license/verify-checkout/{sessionId}", (string sessionId) => sessions.TryGetValue(sessionId, out var email)
            ? Results.Ok(new { email, paymentStatus = "unpaid", subscriptionId = "" })
            : Results.NotFound(new { error = "Unknown checkout session." }));
        app.MapPost("/licensing/license/fulfill-checkout", () =>
            Results.Json(new { error = "The checkout is not paid." }, statusCode: StatusCodes.Status402PaymentRequired));
        app.MapPost("/licensing/license/token/refresh", () =>
            Results.Json(new { error = "This server issues no tokens." }, statusCode: StatusCodes.Status403Forbidden));
        return app;
    }

    private sealed record CheckoutRequest(string? Email, string? AssemblyName, string? ProductSlug, string? BillingInterval);
}
