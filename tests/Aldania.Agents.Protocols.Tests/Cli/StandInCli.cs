namespace Aldania.Agents.Protocols.Tests.Cli;

/// <summary>The npm-installed CLIs and a CODEX_HOME whose model provider is the stand-in; shared by the CLI test hosts.</summary>
public static class StandInCli
{
    /// <summary>node_modules/.bin above the test's output folder.</summary>
    public static string BinDirectory()
    {
        var dir = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'));
        while (dir is not null && !File.Exists(Path.Combine(dir, "node_modules", ".bin", "claude"))) dir = Path.GetDirectoryName(dir);
        Assert.True(dir is not null, "node_modules/.bin/claude not found: run npm ci at the repository root");
        return Path.Combine(dir!, "node_modules", ".bin");
    }

    /// <summary>Creates the folder with a config.toml that sends codex to the stand-in at <paramref name="origin"/>.</summary>
    public static void WriteCodexHome(string codexHome, string origin)
    {
        Directory.CreateDirectory(codexHome);
        File.WriteAllText(Path.Combine(codexHome, "config.toml"), $"""
            model_provider = "standin"
            model = "standin-model"
            [model_providers.standin]
            name = "Stand-in"
            base_url = "{origin}/v1"
            wire_api = "responses"
            request_max_retries = 0
            stream_max_retries = 0
            [features]
            plugins = false
            remote_plugin = false
            apps = false
            """);
    }
}
