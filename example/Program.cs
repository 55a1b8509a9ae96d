using Aldania.Agents;
using Aldania.Agents.ChatClients;
using Aldania.Agents.Example;
using Aldania.Agents.Example.Components;
using Aldania.Framework.Infrastructure;
using Aldania.Framework.Infrastructure.Shell;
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
builder.Services.AddAldaniaAgents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
