// Stand-in for the model APIs: one local server answering the Anthropic Messages, OpenAI Responses and
// Chat Completions routes and the models list, every answer computed from the request (see StandinModel).
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ModelServer;

public sealed class ModelServerHost : IAsyncDisposable
{
    private ModelServerHost(WebApplication app, Uri baseAddress) => (App, BaseAddress) = (app, baseAddress);

    public WebApplication App { get; }

    /// <summary>The server's origin, e.g. http://127.0.0.1:41234/ (the routes are under /v1/).</summary>
    public Uri BaseAddress { get; }

    public static async Task Main(string[] args) => await (await StartAsync(args)).App.WaitForShutdownAsync();

    /// <summary>Starts the server on 127.0.0.1 port 0 unless args give --urls; --Models=a,b sets the listed model ids.</summary>
    public static async Task<ModelServerHost> StartAsync(string[]? args = null, CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder(args ?? []);
        if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var models = (app.Configuration["Models"] ?? "standin-model").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        app.MapPost("/v1/messages", ctx => Serve(ctx, AnthropicRoute.Handle));
        app.MapPost("/v1/responses", ctx => Serve(ctx, ResponsesRoute.Handle));
        app.MapPost("/v1/chat/completions", ctx => Serve(ctx, ChatCompletionsRoute.Handle));
        app.MapGet("/v1/models", () => Results.Json(new
        {
            @object = "list",
            data = models.Select(id => new { id, @object = "model", type = "model", display_name = id, created = 0, created_at = "1970-01-01T00:00:00Z", owned_by = "standin" }),
            has_more = false,
            first_id = models.FirstOrDefault(),
            last_id = models.LastOrDefault(),
        }));
        await app.StartAsync(ct);
        var address = app.Urls.First();
        return new ModelServerHost(app, new Uri(address.TrimEnd('/') + "/"));
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private static async Task Serve(HttpContext ctx, Func<JsonElement, Sse, Task> handle)
    {
        using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, default, ctx.RequestAborted);
        await handle(doc.RootElement, new Sse(ctx));
    }
}

/// <summary>Writes one answer: a JSON body, an error, or a text/event-stream of events.</summary>
public sealed class Sse(HttpContext ctx)
{
    private bool _started;

    public Task Json(object body, int status = 200)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(body, ctx.RequestAborted);
    }

    /// <summary>One event: an "event:" line when a name is given, then the "data:" line.</summary>
    public async Task Send(string? name, object data)
    {
        if (!_started)
        {
            _started = true;
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
        }
        var text = (name is null ? "" : $"event: {name}\n") + $"data: {(data as string ?? JsonSerializer.Serialize(data))}\n\n";
        await ctx.Response.WriteAsync(text, Encoding.UTF8, ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
}
