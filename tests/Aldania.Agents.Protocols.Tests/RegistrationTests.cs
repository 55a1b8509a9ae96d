using Aldania.Agents.Protocols.ClaudeCode;
using Aldania.Agents.Protocols.Codex;
using Aldania.Framework.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Aldania.Agents.Protocols.Tests;

public sealed class RegistrationTests
{
    [Fact]
    public async Task Every_protocol_service_resolves_and_a_missing_cli_reports_not_installed()
    {
        await using var provider = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IShellExecutor, ProcessShellExecutor>()
            .AddClaudeCodeProtocol()
            .AddCodexProtocol()
            .BuildServiceProvider();

        Assert.NotNull(provider.GetRequiredService<IClaudeCliProcessFactory>());
        Assert.NotNull(provider.GetRequiredService<IClaudeCliRunner>());
        Assert.NotNull(provider.GetRequiredService<ClaudeTranscriptReader>());
        Assert.NotNull(provider.GetRequiredService<ICodexAppServerFactory>());

        var claude = await provider.GetRequiredService<IClaudeCliStatusProvider>().GetStatusAsync("/nonexistent/claude");
        Assert.Equal((false, false), (claude.Installed, claude.Ready));
        var codex = await provider.GetRequiredService<ICodexStatusProvider>().GetStatusAsync("/nonexistent/codex");
        Assert.Equal((false, false), (codex.Installed, codex.Ready));
    }
}
