using System.Diagnostics;
using System.IO.Compression;
using Microsoft.Win32;

namespace MelmeDorSetup;

/// <summary>
/// The install steps behind the wizard, the quiet path and the uninstaller: the per-user
/// folder, the payload, the shortcuts and the per-user uninstall entry.
/// </summary>
internal static class SetupEngine
{
    private const string AppName = "MelmeDor";
    private const string AppExe = "MelmeDor.exe";
    private const string UninstallerExe = "MelmeDor_Uninstall.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelmeDor";

    public static string GetDefaultInstallPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string GetInstalledPath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue("InstallLocation") as string ?? "";
    }

    public static void RegisterUninstall(string dir)
    {
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", "1.015.26");
        key.SetValue("Publisher", "MelmeDor Software");
        key.SetValue("InstallLocation", dir);
        key.SetValue("UninstallString", "\"" + Path.Combine(dir, UninstallerExe) + "\"");
        key.SetValue("DisplayIcon", Path.Combine(dir, AppExe));
    }

    /// <summary>
    /// Writes every payload entry into the folder, overwriting those files only. Any other file in
    /// the folder (settings, playlists, caches, licence state) is left as it is.
    /// </summary>
    public static void InstallFiles(string dir)
    {
        Directory.CreateDirectory(dir);
        using var zip = new ZipArchive(GetResource("payload.zip"), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            string target = Path.Combine(dir, entry.FullName);
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    public static void StopInstalledProcesses(string dir)
    {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            using (process)
            {
                try
                {
                    string? file = process.MainModule?.FileName;
                    if (file != null && file.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The process has already exited, or belongs to another user and is not ours.
                }
            }
        }
    }

    public static void CreateShortcuts(string dir, bool desktop, bool startMenu)
    {
        string url = new Uri(Path.Combine(Path.GetFullPath(dir), AppExe)).AbsoluteUri;
        foreach (var shortcut in GetShortcutPaths(desktop, startMenu))
        {
            // An Internet Shortcut needs no COM, so it is written the same way on Windows and Mono.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
            File.WriteAllText(shortcut, $"[InternetShortcut]\r\nURL={url}\r\nIconFile={Path.Combine(dir, AppExe)}\r\nIconIndex=0\r\n");
        }
    }

    public static void Install(string dir, bool desktop, bool startMenu)
    {
        StopInstalledProcesses(dir);
        InstallFiles(dir);
        CreateShortcuts(dir, desktop, startMenu);
        RegisterUninstall(dir);
    }

    /// <summary>
    /// The uninstaller's work: stops running copies, then removes both shortcuts, the uninstall
    /// entry and the install folder.
    /// </summary>
    public static void Uninstall(string dir)
    {
        StopInstalledProcesses(dir);
        foreach (var shortcut in GetShortcutPaths(true, true))
        {
            File.Delete(shortcut);
        }

        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
    }

    public static bool IsDiskFull(Exception ex)
        => ex is IOException && (ex.HResult & 0xFFFF) is 112 or 39;

    public static Stream GetResource(string name)
        => typeof(SetupEngine).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Embedded resource not found.", name);

    public static string LoadTermsText()
    {
        using var reader = new StreamReader(GetResource("terms.txt"));
        return reader.ReadToEnd();
    }

    private static IEnumerable<string> GetShortcutPaths(bool desktop, bool startMenu)
    {
        if (desktop)
        {
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".url");
        }

        if (startMenu)
        {
            // Mono has no Start Menu folder; the per-user one Windows uses is taken in its place.
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            if (string.IsNullOrEmpty(programs))
            {
                programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            }

            yield return Path.Combine(programs, AppName + ".url");
        }
    }
}
