namespace Aldania.Framework.Infrastructure.Shell;

/// <summary>Git for Windows' bash.exe; null when absent, and always off Windows. Never WSL's System32\bash.exe.</summary>
public static class GitBash
{
    private static readonly Lazy<string?> Path = new(Find);

    public static string? BashPath => Path.Value;

    private static string? Find()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var installed = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe");
        if (File.Exists(installed))
        {
            return installed;
        }

        // git.exe sits in <git root>\cmd or <git root>\bin (or mingw64\bin); bash.exe is in <git root>\bin.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!File.Exists(System.IO.Path.Combine(folder, "git.exe")))
            {
                continue;
            }

            for (var dir = new DirectoryInfo(folder).Parent; dir is not null; dir = dir.Parent)
            {
                var bash = System.IO.Path.Combine(dir.FullName, "bin", "bash.exe");
                if (File.Exists(bash))
                {
                    return bash;
                }
            }
        }

        return null;
    }
}
