/*
 * Tests the setup program from two sides. Some tests call InstallerOptions.Parse and
 * Program.MapFailureToExitCode directly. The others go through a per-test Sandbox: RunSetup runs
 * the real exe with switches and returns its exit code as a number, and Drive runs a named wizard
 * script and returns the code as text. Each of those tests then checks the files, the recorded
 * InstalledPath and the shortcut paths that the sandbox exposes.
 */
using System.Security;

namespace MelmeDorSetup.Tests;

/// <summary>
/// One test a job of the setup. Processes run under Linux see only the low byte of an exit code
/// (1638 shows as 102), so codes from the real exe are compared that way.
/// </summary>
public sealed class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts from its own
    /// sandbox, and Dispose runs once that test ends.
    /// </summary>
    private readonly Sandbox _user = new();

    public void Dispose() => _user.Dispose();

    [Fact]
    public void ParseReadsTheQuietSwitchesAndTheFolderInBothForms()
    {
        // Covers both the slash and dash prefixes, upper and lower case, and the long and short
        // forms of the quiet switch.
        foreach (var quiet in new[] { "/quiet", "-quiet", "/SILENT", "-silent", "/s", "-S" })
        {
            Assert.True(InstallerOptions.Parse(new[] { quiet }).Quiet, quiet);
        }

        // An unknown switch and a bare path are both ignored, which leaves every default: not
        // quiet, shortcuts on, no folder.
        Assert.Equal(new InstallerOptions(false, false, null), InstallerOptions.Parse(new[] { "/unknown", "C:\\x" }));
        // The quotes around an =-form value are stripped and the space inside is kept;
        // -noshortcuts sets the second flag.
        Assert.Equal(new InstallerOptions(true, true, "C:\\A B"), InstallerOptions.Parse(new[] { "/s", "/installdir=\"C:\\A B\"", "-noshortcuts" }));
        // The later folder switch wins, so the separate-token form given after the =-form yields
        // "D".
        Assert.Equal("D", InstallerOptions.Parse(new[] { "-installdir=C", "/installdir", "D" }).InstallDir);
        // The token after /installdir is the folder, not a switch; a trailing /installdir changes nothing.
        Assert.Equal(new InstallerOptions(false, false, "/quiet"), InstallerOptions.Parse(new[] { "/installdir", "/quiet" }));
        // A trailing /installdir with no token after it leaves the folder already set, "C".
        Assert.Equal("C", InstallerOptions.Parse(new[] { "/installdir=C", "/installdir" }).InstallDir);
        // An empty quoted value gives an empty folder, not null.
        Assert.Equal("", InstallerOptions.Parse(new[] { "/installdir=\"\"" }).InstallDir);
    }

    [Fact]
    public void QuietInstallInstallsThenRefusesASecondRunWithoutAFolder()
    {
        Assert.Equal(0, _user.RunSetup("/quiet", "/installdir=" + _user.InstallDir, "/noshortcuts"));

        Assert.True(File.Exists(Path.Combine(_user.InstallDir, "MelmeDor_Uninstall.exe")));
        Assert.Equal(_user.InstallDir, _user.InstalledPath);
        Assert.False(File.Exists(_user.DesktopShortcut));
        Assert.False(File.Exists(_user.StartMenuShortcut));
        // The first install recorded its folder, and a second quiet run without /installdir is
        // still refused with 1638.
        Assert.Equal(1638 & 0xFF, _user.RunSetup("/quiet"));
    }

    [Fact]
    public void QuietInstallIntoAFolderThatCannotBeMadeExitsWithGeneralFailure()
    {
        // Home holds a regular file named "file", so the folder file/MelmeDor below it can never
        // be created.
        Directory.CreateDirectory(_user.Home);
        string file = Path.Combine(_user.Home, "file");
        File.WriteAllText(file, "");

        // Also exercises the separate-token form of /installdir.
        Assert.Equal(1603 & 0xFF, _user.RunSetup("/s", "/installdir", Path.Combine(file, "MelmeDor")));
        // A failed install records no folder.
        Assert.Equal("", _user.InstalledPath);
    }

    [Fact]
    public void WizardInstallsIntoTheTypedFolderWithTheTickedShortcuts()
    {
        // The wizard script "install" types the folder; its exit code comes back as text.
        Assert.Equal("0", _user.Drive("install", _user.InstallDir));

        Assert.True(File.Exists(Path.Combine(_user.InstallDir, "MelmeDor_Uninstall.exe")));
        Assert.Equal(_user.InstallDir, _user.InstalledPath);
        Assert.Contains("URL=file:///", File.ReadAllText(_user.DesktopShortcut));
        Assert.False(File.Exists(_user.StartMenuShortcut));
    }

    [Fact]
    public void RepairRestoresThePayloadAndKeepsUserFiles()
    {
        Assert.Equal(0, _user.RunSetup("/quiet", "/installdir=" + _user.InstallDir, "/noshortcuts"));
        string uninstaller = Path.Combine(_user.InstallDir, "MelmeDor_Uninstall.exe");
        string settings = Path.Combine(_user.InstallDir, "config.json");
        // Deleting the uninstaller damages the payload, and config.json stands for a user file
        // that repair must leave alone.
        File.Delete(uninstaller);
        File.WriteAllText(settings, "{}");

        Assert.Equal("0", _user.Drive("repair"));

        Assert.True(File.Exists(uninstaller));
        Assert.Equal("{}", File.ReadAllText(settings));
        // Repair creates both shortcuts even though the install ran with /noshortcuts.
        Assert.True(File.Exists(_user.DesktopShortcut));
        Assert.True(File.Exists(_user.StartMenuShortcut));
    }

    [Fact]
    public void CancelExitsWithUserCancelled()
    {
        Assert.Equal("1223", _user.Drive("cancel"));
        Assert.Equal("", _user.InstalledPath);
    }

    [Fact]
    public void UninstallRemovesWhatSetupMade()
    {
        Assert.Equal(0, _user.RunSetup("/quiet", "/installdir=" + _user.InstallDir));
        Assert.True(File.Exists(_user.DesktopShortcut));

        // The exit code is not checked; only what is left on disk is.
        _user.Drive("uninstall");

        Assert.False(Directory.Exists(_user.InstallDir));
        Assert.False(File.Exists(_user.DesktopShortcut));
        Assert.False(File.Exists(_user.StartMenuShortcut));
        Assert.Equal("", _user.InstalledPath);
    }

    [Fact]
    public void FailuresMapToTheirExitCodes()
    {
        // Both HResults passed here map to 112; the message text plays no part in these checks.
        Assert.Equal(112, Program.MapFailureToExitCode(new IOException("full", unchecked((int)0x80070070))));
        Assert.Equal(112, Program.MapFailureToExitCode(new IOException("full", unchecked((int)0x80070027))));
        // Access denial and security exceptions alike map to 1260.
        Assert.Equal(1260, Program.MapFailureToExitCode(new UnauthorizedAccessException()));
        Assert.Equal(1260, Program.MapFailureToExitCode(new SecurityException()));
        // An IOException with another HResult, and any other exception, falls back to 1603.
        Assert.Equal(1603, Program.MapFailureToExitCode(new IOException("sharing", unchecked((int)0x80070020))));
        Assert.Equal(1603, Program.MapFailureToExitCode(new InvalidOperationException()));
    }
}
