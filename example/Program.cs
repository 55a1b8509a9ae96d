using Aldania.Agents;
using Aldania.Agents.Approvals;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Example;
using Aldania.Agents.Example.Components;
using Aldania.Framework.Infrastructure;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.FileProviders;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);
// Serves the component libraries' assets (MudBlazor, Aldania.Agents.Components) from the build
// output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
builder.Services.AddSingleton<IAgentProviderConfiguration, ExampleProviderConfiguration>();
builder.Services.AddSingleton<IShellExecutor, ProcessShellExecutor>();
builder.Services.AddSingleton<ILinkOpenService, LinkOpenService>();
// Registered before AddAldaniaAgents, whose ask-always evaluator then stays out.
var approvals = new ExampleApprovalEvaluator();
builder.Services.AddSingleton(approvals);
builder.Services.AddSingleton<IAgentToolApprovalEvaluator>(approvals);
builder.Services.AddAldaniaAgents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
// The Material Symbols Rounded font that the components' icons name, from the npm package that
// `npm ci` installs at the repository root.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, "..", "node_modules", "material-symbols"))),
    RequestPath = "/material-symbols",
});
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
