/*
 * Turns command-line switches into installer options and runs setup either silently or through a
 * wizard window, returning a numeric process exit code. Main first takes a per-session named mutex
 * so that only one setup runs at a time, and only then parses the arguments. The quiet path calls
 * the setup engine directly and turns failures into exit codes. The wizard path returns whatever
 * exit code the form holds after it closes. MapFailureToExitCode applies the same disk-full,
 * access-denied, general-failure order as the quiet path's catch clauses.
 */
using System.Security;

namespace MelmeDorSetup
{
    /// <summary>
    /// Holds the installer options parsed from the command line.
    /// </summary>
    internal sealed record InstallerOptions(bool Quiet, bool NoShortcuts, string? InstallDir)
    {
        /// <summary>
        /// Reads the installer's switches from the command line.
        /// </summary>
        /// <param name="args">
        /// The command-line arguments.
        /// </param>
        public static InstallerOptions Parse(string[] args)
        {
            // Defaults stand for any switch that never appears, unrecognized arguments are skipped
            // silently, and a later installdir value overwrites an earlier one.
            bool quiet = false;
            bool noShortcuts = false;
            string? installDir = null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // Matching ignores case, so "/S" and "-Quiet" both turn on quiet mode.
                if (Is(arg, "/quiet") || Is(arg, "-quiet") || Is(arg, "/silent") || Is(arg, "-silent")
                    || Is(arg, "/s") || Is(arg, "-s"))
                {
                    quiet = true;
                    continue;
                }

                if (Is(arg, "/noshortcuts") || Is(arg, "-noshortcuts"))
                {
                    noShortcuts = true;
                    continue;
                }

                if (arg.StartsWith("/installdir=", StringComparison.OrdinalIgnoreCase))
                {
                    // The range slice drops the prefix and Trim strips surrounding quotes, so
                    // /installdir="C:\App" yields C:\App; a bare "/installdir=" yields an empty
                    // string, which the quiet path treats as unset.
                    installDir = arg["/installdir=".Length..].Trim('"');
                    continue;
                }

                if (arg.StartsWith("-installdir=", StringComparison.OrdinalIgnoreCase))
                {
                    installDir = arg["-installdir=".Length..].Trim('"');
                    continue;
                }

                // The separated form takes the next argument as the path, whatever it is; for
                // ["/installdir", "D:\X"], i moves from 0 to 1 and the loop resumes at index 2. If
                // the switch is the last argument, installDir keeps its earlier value.
                if (Is(arg, "/installdir") || Is(arg, "-installdir"))
                {
                    if (i + 1 < args.Length)
                    {
                        installDir = args[++i].Trim('"');
                    }

                    continue;
                }
            }

            return new InstallerOptions(quiet, noShortcuts, installDir);
        }

        private static bool Is(string left, string right)
            => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The installer's entry point: a quiet install or the wizard.
    /// </summary>
    internal static class Program
    {
        internal const int ExitSuccess = 0;
        private const int ExitDiskFull = 112;
        internal const int ExitUserCancelled = 1223;
        private const int ExitApplicationAlreadyExists = 1638;
        private const int ExitAlreadyRunning = 1618;
        private const int ExitAccessDenied = 1260;
        private const int ExitGeneralFailure = 1603;

        /// <summary>
        /// Runs a quiet install or the wizard and returns the process exit code.
        /// </summary>
        /// <param name="args">
        /// The command-line arguments.
        /// </param>
        [STAThread]
        private static int Main(string[] args)
        {
            // The "Local\" prefix scopes the mutex to the current session, and WaitOne(0) tests
            // ownership without blocking. The using declaration disposes the handle on every
            // return from Main.
            using var mutex = new Mutex(false, @"Local\MelmeDor.Setup");
            if (!mutex.WaitOne(0))
            {
                return ExitAlreadyRunning;
            }

            var options = InstallerOptions.Parse(args);
            if (options.Quiet)
            {
                return RunQuietInstall(options);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new SetupForm();
            Application.Run(form);
            return form.ExitCode;
        }

        private static int RunQuietInstall(InstallerOptions options)
        {
            try
            {
                string? existing = SetupEngine.GetInstalledPath();
                // Without an explicit directory, an existing installation stops the quiet install.
                // An explicit directory skips this check.
                if (string.IsNullOrWhiteSpace(options.InstallDir) && !string.IsNullOrWhiteSpace(existing))
                {
                    return ExitApplicationAlreadyExists;
                }

                string requestedDir = !string.IsNullOrWhiteSpace(options.InstallDir)
                    ? options.InstallDir!
                    : SetupEngine.GetDefaultInstallPath();

                // Both boolean arguments come from NoShortcuts, so that one switch turns both off
                // together.
                SetupEngine.Install(requestedDir, !options.NoShortcuts, !options.NoShortcuts);
                return ExitSuccess;
            }
            catch (Exception ex) when (SetupEngine.IsDiskFull(ex))
            {
                // The filters are tried in order and the first match picks the code. Any other
                // exception, including one from GetInstalledPath, returns ExitGeneralFailure.
                return ExitDiskFull;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
            {
                return ExitAccessDenied;
            }
            catch
            {
                return ExitGeneralFailure;
            }
        }

        /// <summary>
        /// Uses the same checks in the same order as RunQuietInstall's catch clauses, so a given
        /// exception maps to the same code on either path.
        /// </summary>
        internal static int MapFailureToExitCode(Exception ex)
        {
            if (SetupEngine.IsDiskFull(ex))
            {
                return ExitDiskFull;
            }

            if (ex is UnauthorizedAccessException or SecurityException)
            {
                return ExitAccessDenied;
            }

            return ExitGeneralFailure;
        }
    }
}
