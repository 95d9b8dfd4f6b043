using System.Diagnostics;

namespace MelmeDorSetup;

/// <summary>
/// MelmeDor_Uninstall.exe: removes the installation it sits in after the user confirms.
/// </summary>
internal static class Uninstaller
{
    [STAThread]
    private static int Main()
    {
        Application.EnableVisualStyles();
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (MessageBox.Show($"Remove MelmeDor and all of its files from{Environment.NewLine}{dir}?", "MelmeDor Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return 1223;
        }

        try
        {
            SetupEngine.Uninstall(dir);
        }
        catch (Exception) when (Environment.OSVersion.Platform == PlatformID.Win32NT && Directory.Exists(dir))
        {
            // Windows keeps this running exe locked, so cmd removes the rest of the folder once it has exited.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak > nul & rmdir /s /q \"{dir}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "MelmeDor Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1603;
        }

        MessageBox.Show("MelmeDor was removed from this PC.", "MelmeDor Uninstall", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
}
