/*
 * Starts the WPF application as a single instance and shows a splash image while the main window
 * is built. It also keeps the process running after unhandled UI exceptions by logging each one
 * and showing a message. OnStartup claims a named system-wide mutex, and only the instance that
 * created it goes on. OnExit releases that mutex only in the instance that owns it, then disposes
 * it. ApplyTheme replaces shared brush resources so the dark or light palette can be switched at
 * runtime.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using AdvancedMediaGallery.Services;

namespace AdvancedMediaGallery;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Set only after this process created the mutex. ReleaseMutex throws if the calling thread
    /// does not own it, so OnExit checks this flag first.
    /// </summary>
    private bool _ownsSingleInstanceMutex;
    private readonly ErrorLogger _logger = new();

    public App()
    {
        // The exception is logged before anything else. Setting Handled to true stops the
        // dispatcher from ending the application.
        DispatcherUnhandledException += (_, e) =>
        {
            _logger.LogCritical("Unhandled UI error.", e.Exception);
            OverlayDialog.Show(MainWindow, "MelmeDor hit a problem, but it stayed open. Details were saved to MelmeDor.log.", "MelmeDor");
            e.Handled = true;
        };
    }

    public static void ApplyTheme(bool darkMode)
    {
        var resources = Current.Resources;
        // Three colours run along a diagonal from top-left to bottom-right, with stops at offsets
        // 0, 0.48 and 1.
        var bg = darkMode
            ? new[] { Color.FromRgb(0x3a, 0x3d, 0x42), Color.FromRgb(0x17, 0x19, 0x1d), Color.FromRgb(0x05, 0x06, 0x08) }
            : new[] { Color.FromRgb(0xd8, 0xde, 0xe7), Color.FromRgb(0xc9, 0xd2, 0xde), Color.FromRgb(0xb9, 0xc5, 0xd4) };
        // New brush objects replace the old ones instead of changing them. Elements that use
        // DynamicResource pick up the replacement, while StaticResource lookups keep the earlier
        // brush.
        resources["BgBrush"] = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(bg[0], 0),
                new GradientStop(bg[1], 0.48),
                new GradientStop(bg[2], 1)
            }
        };

        // FromArgb takes alpha first, so 217 out of 255 gives a panel about 85% opaque.
        SetBrush("PanelBrush", darkMode ? Color.FromArgb(217, 20, 23, 32) : Color.FromArgb(218, 212, 220, 232));
        SetBrush("PanelAltBrush", darkMode ? Color.FromArgb(224, 32, 36, 45) : Color.FromArgb(224, 226, 232, 241));
        SetBrush("TextBrush", darkMode ? Color.FromRgb(243, 245, 248) : Color.FromRgb(20, 26, 36));
        SetBrush("ControlTextBrush", darkMode ? Color.FromRgb(243, 245, 248) : Color.FromRgb(25, 31, 41));
        SetBrush("PlaceholderBrush", darkMode ? Color.FromArgb(204, 255, 255, 255) : Color.FromArgb(204, 82, 94, 112));
        SetBrush("MutedBrush", darkMode ? Color.FromRgb(158, 167, 179) : Color.FromRgb(66, 78, 96));
        SetBrush("AccentBrush", darkMode ? Color.FromRgb(77, 163, 255) : Color.FromRgb(0, 104, 184));
        SetBrush("PanelGlassBrush", darkMode
            ? Color.FromArgb(102, 20, 23, 32)
            : Color.FromArgb(132, 209, 217, 229));
        SetBrush("ContentGlassBrush", darkMode
            ? Color.FromArgb(51, 20, 23, 32)
            : Color.FromArgb(92, 221, 228, 238));
        SetBrush("BorderBrush", darkMode ? Color.FromRgb(48, 54, 66) : Color.FromRgb(132, 146, 166));
        SetBrush("ControlHoverBrush", darkMode ? Color.FromRgb(43, 48, 56) : Color.FromRgb(206, 216, 230));
        SetBrush("ControlPressedBrush", darkMode ? Color.FromRgb(52, 58, 67) : Color.FromRgb(190, 203, 220));
        SetBrush("DisabledBrush", darkMode ? Color.FromRgb(123, 132, 144) : Color.FromRgb(128, 139, 153));
    }

    private static void SetBrush(string key, Color color)
    {
        Current.Resources[key] = new SolidColorBrush(color);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        WriteEarlyStartupLog("Startup entered.");
        // The Global prefix makes the name visible across sessions. Because initiallyOwned is
        // true, the creator owns the mutex at once. When createdNew is false, this thread does not
        // own it and the flag stays false.
        _singleInstanceMutex = new Mutex(true, @"Global\MelmeDorSingleInstance", out var createdNew);
        if (!createdNew)
        {
            WriteEarlyStartupLog("Another instance is already running.");
            OverlayDialog.Show(MainWindow, "MelmeDor is already running.", "MelmeDor");
            Shutdown();
            return;
        }

        _ownsSingleInstanceMutex = true;
        base.OnStartup(e);
        // Show(false, true) turns off auto-close and keeps the splash topmost. It is closed by
        // hand after the main window appears, fading out over 350 ms.
        var splash = new SplashScreen("Assets/logo.png");
        splash.Show(false, true);
        WriteEarlyStartupLog("Splash shown.");
        // Closing the main window ends the application even if other windows are still open.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        WriteEarlyStartupLog("Creating main window.");
        MainWindow = new MainWindow();
        WriteEarlyStartupLog("Showing main window.");
        MainWindow.Show();
        splash.Close(TimeSpan.FromMilliseconds(350));
        WriteEarlyStartupLog("Splash closed.");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_ownsSingleInstanceMutex)
        {
            _singleInstanceMutex?.ReleaseMutex();
        }

        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Every exception is swallowed, so a failure to write this log can never stop startup. Lines
    /// are appended with a local-time timestamp.
    /// </summary>
    private static void WriteEarlyStartupLog(string message)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelmeDor");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "startup.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
