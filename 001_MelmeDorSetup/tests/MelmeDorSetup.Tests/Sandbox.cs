using System.Diagnostics;

namespace MelmeDorSetup.Tests;

/// <summary>
/// A throwaway user for one test: the processes it starts get a temporary HOME (Mono keeps the
/// registry, the desktop and the per-user folders under it), so the real user's entry and desktop
/// are never touched. Dispose deletes it all.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "melmedor-tests-" + Guid.NewGuid().ToString("N"));

    public string InstallDir => Path.Combine(Home, "Apps", "MelmeDor");

    public string DesktopShortcut => Path.Combine(Home, "Desktop", "MelmeDor.url");

    public string StartMenuShortcut => Path.Combine(Home, ".config", "Microsoft", "Windows", "Start Menu", "Programs", "MelmeDor.url");

    /// <summary>Runs the real MelmeDorSetup.exe and returns its exit code.</summary>
    public int RunSetup(params string[] args) => Run("MelmeDorSetup.exe", args).ExitCode;

    /// <summary>Runs WizardDriver in a child process and returns the last line it printed.</summary>
    public string Drive(params string[] args)
    {
        var lines = Run(Path.GetFileName(typeof(Sandbox).Assembly.Location), args).Output
            .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        return lines.Length == 0 ? "" : lines[^1].TrimEnd('\r');
    }

    /// <summary>The folder recorded in the sandbox's uninstall entry, or "".</summary>
    public string InstalledPath => Drive("installed");

    private (int ExitCode, string Output) Run(string exe, string[] args)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        string arguments = string.Join(" ", args.Select(a => "\"" + a + "\""));
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : path, mono ? "\"" + path + "\" " + arguments : arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = Home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        start.EnvironmentVariables.Remove("XDG_DESKTOP_DIR");
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public void Dispose()
    {
        if (Directory.Exists(Home))
        {
            Directory.Delete(Home, true);
        }
    }
}
