/*
 * Lets the user edit the shared configuration, manage backups, run thumbnail and duplicate-file
 * maintenance, and view or change the licence. LoadSettings copies the view model's config into
 * the controls. Save_Click validates the numbers, writes the values back into that same config
 * object and persists it, then reapplies the theme, wallpaper, logging and thumbnail cache.
 * Licence results from the load-time check, activation and online checks all go through
 * ShowLicense and then ReportLicense, which hands them to the hosting MainWindow. While the page
 * is licence-locked, only the License tab is enabled. _duplicateScan is shared between the find
 * and cancel handlers.
 */
using System.Windows;
using System.Windows.Controls;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// LoadSettings matches the stored startup page against this list ignoring case and falls back
    /// to "Home", so an unknown stored value is saved back as "Home".
    /// </summary>
    private static readonly string[] StartupPages = { "Home", "Photos", "Videos", "Music", "Playlists" };
    private readonly MainViewModel _vm;
    private readonly bool _licenseLocked;
    /// <summary>
    /// Holds the token source only while FindDuplicates_Click is awaiting a scan and is null at all
    /// other times, so a cancel click outside a scan does nothing.
    /// </summary>
    private CancellationTokenSource? _duplicateScan;

    public SettingsPage(MainViewModel vm, string section, bool licenseLocked)
    {
        InitializeComponent();
        _vm = vm;
        _licenseLocked = licenseLocked;
        DataContext = _vm;
        StartupPageBox.ItemsSource = StartupPages;
        VideoMusicBehaviorBox.ItemsSource = Enum.GetValues<VideoMusicBehavior>();
        ConfigPathText.Text = "Settings file: " + _vm.ConfigManager.ConfigPath;
        BackupPathText.Text = "Backup folder: " + _vm.BackupManager.BackupPath;
        LoadSettings();
        RefreshBackups();
        // Shows the locally known trial state at once, so the licence area is filled before the
        // asynchronous check in SettingsPage_Loaded finishes.
        ShowLicense(_vm.ActivationService.CheckDemoTrial());

        // While the trial has ended only the License section can be used.
        GeneralTab.IsEnabled = BackupsTab.IsEnabled = MaintenanceTab.IsEnabled = !licenseLocked;
        // The requested section is compared with each tab header by object equality; a name that
        // matches no header selects the General tab.
        SectionTabs.SelectedItem = SectionTabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Header, section)) ?? GeneralTab;
        Loaded += SettingsPage_Loaded;
    }

    private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means the due check runs only on the first load, even if the control
        // is loaded again.
        Loaded -= SettingsPage_Loaded;
        var snapshot = await _vm.ActivationService.CheckIfDueAsync();
        ShowLicense(snapshot);
        ReportLicense(snapshot);
    }

    private void LoadSettings()
    {
        var config = _vm.Config;
        CombinedDirectoryBox.Text = config.CombinedMediaDirectory;
        PhotoDirectoryBox.Text = config.PhotoDirectory;
        VideoDirectoryBox.Text = config.VideoDirectory;
        MusicDirectoryBox.Text = config.MusicDirectory;
        // One directory per line; ReadLines turns the text back into a list on save.
        AdditionalPhotoDirectoriesBox.Text = string.Join(Environment.NewLine, config.AdditionalPhotoDirectories);
        AdditionalVideoDirectoriesBox.Text = string.Join(Environment.NewLine, config.AdditionalVideoDirectories);
        WallpaperBox.Text = config.WallpaperPath;
        NoWallpaperCheck.IsChecked = config.NoWallpaper;
        DarkModeCheck.IsChecked = config.DarkMode;
        StartupPageBox.SelectedItem = StartupPages.FirstOrDefault(page => string.Equals(page, config.DefaultStartupPage, StringComparison.OrdinalIgnoreCase)) ?? "Home";
        AutoScanCheck.IsChecked = config.AutoScanOnStartup;
        ThumbnailCacheCheck.IsChecked = config.ThumbnailCacheEnabled;
        FileDeletionCheck.IsChecked = config.EnableFileDeletion;
        CodecPromptCheck.IsChecked = config.ShowMissingCodecPrompt;
        LogsCheck.IsChecked = config.EnableMelmeDorLogs;
        // The selected item is an enum value that matches one of the values bound from
        // Enum.GetValues.
        VideoMusicBehaviorBox.SelectedItem = config.VideoMusicBehavior;
        SlideshowIntervalBox.Text = config.SlideshowIntervalSeconds.ToString();
        PhotosPageSizeBox.Text = config.PhotosPageSize.ToString();
        VideosPageSizeBox.Text = config.VideosPageSize.ToString();
        MusicPageSizeBox.Text = config.MusicPageSize.ToString();
        PhotoCategoriesBox.Text = string.Join(Environment.NewLine, config.PhotoCategories);
        PhotoSubCategoriesBox.Text = FormatSubCategories(config.PhotoSubCategories);
        VideoCategoriesBox.Text = string.Join(Environment.NewLine, config.VideoCategories);
        VideoSubCategoriesBox.Text = FormatSubCategories(config.VideoSubCategories);
        BackupEnabledCheck.IsChecked = config.BackupEnabled;
        BackupOnCloseCheck.IsChecked = config.BackupOnClose;
        BackupBeforeRescanCheck.IsChecked = config.BackupBeforeRescan;
        IncludeLogsCheck.IsChecked = config.IncludeLogsInBackups;
        MaxBackupsBox.Text = config.MaxBackups.ToString();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every number is parsed before any config property is written. Because of the
        // short-circuit ||, the first bad field shows its own message and Save stops with the
        // config unchanged. Any value that parses as an int is accepted.
        if (!TryReadNumber(SlideshowIntervalBox, "Slideshow interval", out var slideshow)
            || !TryReadNumber(PhotosPageSizeBox, "Photos per page", out var photosPageSize)
            || !TryReadNumber(VideosPageSizeBox, "Videos per page", out var videosPageSize)
            || !TryReadNumber(MusicPageSizeBox, "Music tracks per page", out var musicPageSize)
            || !TryReadNumber(MaxBackupsBox, "Backups to keep", out var maxBackups))
        {
            return;
        }

        var config = _vm.Config;
        config.CombinedMediaDirectory = CombinedDirectoryBox.Text.Trim();
        config.PhotoDirectory = PhotoDirectoryBox.Text.Trim();
        config.VideoDirectory = VideoDirectoryBox.Text.Trim();
        config.MusicDirectory = MusicDirectoryBox.Text.Trim();
        config.AdditionalPhotoDirectories = ReadLines(AdditionalPhotoDirectoriesBox);
        config.AdditionalVideoDirectories = ReadLines(AdditionalVideoDirectoriesBox);
        config.WallpaperPath = WallpaperBox.Text.Trim();
        config.NoWallpaper = NoWallpaperCheck.IsChecked == true;
        config.DarkMode = DarkModeCheck.IsChecked == true;
        // If nothing is selected, "Home" is stored.
        config.DefaultStartupPage = StartupPageBox.SelectedItem as string ?? "Home";
        config.AutoScanOnStartup = AutoScanCheck.IsChecked == true;
        config.ThumbnailCacheEnabled = ThumbnailCacheCheck.IsChecked == true;
        config.EnableFileDeletion = FileDeletionCheck.IsChecked == true;
        config.ShowMissingCodecPrompt = CodecPromptCheck.IsChecked == true;
        config.EnableMelmeDorLogs = LogsCheck.IsChecked == true;
        // If nothing is selected, the current behaviour is kept.
        config.VideoMusicBehavior = VideoMusicBehaviorBox.SelectedItem is VideoMusicBehavior behavior ? behavior : config.VideoMusicBehavior;
        config.SlideshowIntervalSeconds = slideshow;
        config.PhotosPageSize = photosPageSize;
        config.VideosPageSize = videosPageSize;
        config.MusicPageSize = musicPageSize;
        config.PhotoCategories = ReadLines(PhotoCategoriesBox);
        config.PhotoSubCategories = ReadSubCategories(PhotoSubCategoriesBox);
        config.VideoCategories = ReadLines(VideoCategoriesBox);
        config.VideoSubCategories = ReadSubCategories(VideoSubCategoriesBox);
        config.BackupEnabled = BackupEnabledCheck.IsChecked == true;
        config.BackupOnClose = BackupOnCloseCheck.IsChecked == true;
        config.BackupBeforeRescan = BackupBeforeRescanCheck.IsChecked == true;
        config.IncludeLogsInBackups = IncludeLogsCheck.IsChecked == true;
        config.MaxBackups = maxBackups;

        try
        {
            // The shared config already holds the new values at this point. If the write throws,
            // the path and message are shown and the theme, logging and cache steps below are
            // skipped.
            _vm.ConfigManager.Save(config);
        }
        catch (Exception ex)
        {
            OverlayDialog.Show(this, $"Settings could not be saved to {_vm.ConfigManager.ConfigPath}.{Environment.NewLine}{ex.Message}", "Settings");
            return;
        }

        // Theme and wallpaper are applied only when the page is hosted in a MainWindow.
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.ApplyTheme(config.DarkMode);
            window.ApplyWallpaper();
        }
        _vm.Logger.IsEnabled = config.EnableMelmeDorLogs;
        // The in-memory thumbnail cache is cleared only when caching was turned off; turning it on
        // leaves the cache as it is.
        if (!config.ThumbnailCacheEnabled)
        {
            _vm.ThumbnailService.ClearMemoryCache();
        }
        OverlayDialog.Show(this, "Settings saved.", "Settings");
    }

    private bool TryReadNumber(TextBox box, string label, out int value)
    {
        // The text is trimmed before parsing, so " 12 " gives 12, while "12.5" or an empty box
        // fails with value set to 0.
        if (int.TryParse(box.Text.Trim(), out value))
        {
            return true;
        }

        OverlayDialog.Show(this, $"{label} must be a whole number.", "Settings");
        return false;
    }

    private static List<string> ReadLines(TextBox box)
    {
        // The text is split on '\n', and trimming each line also removes the '\r' of Windows line
        // endings. Blank lines are dropped, so "a\r\n\r\nb" gives ["a", "b"].
        return box.Text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
    }

    private static string FormatSubCategories(Dictionary<string, List<string>> subCategories)
    {
        // Writes one line per category, such as "Travel: Beach, City". A category with no
        // sub-categories becomes "Travel: ", which ReadSubCategories reads back as an empty list.
        return string.Join(Environment.NewLine, subCategories.Select(pair => $"{pair.Key}: {string.Join(", ", pair.Value)}"));
    }

    /// <summary>
    /// Reads lines such as "Travel: Beach, City"; a line without a colon names a category with no
    /// sub-categories.
    /// </summary>
    private static Dictionary<string, List<string>> ReadSubCategories(TextBox box)
    {
        // Keys are compared ignoring case. A repeated category such as "travel" after "Travel"
        // replaces the earlier list, and the key keeps its first spelling.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in ReadLines(box))
        {
            // Splitting into at most two parts keeps any further colons inside the sub-category
            // text.
            var parts = line.Split(':', 2);
            var category = parts[0].Trim();
            if (category.Length == 0)
            {
                continue;
            }

            result[category] = parts.Length < 2
                ? new List<string>()
                : parts[1].Split(',').Select(sub => sub.Trim()).Where(sub => sub.Length > 0).ToList();
        }
        return result;
    }

    private void RefreshBackups()
    {
        // Called again after every restore or delete, so the list matches the backup folder.
        BackupList.ItemsSource = _vm.BackupManager.ListBackups();
    }

    /// <summary>
    /// Shows a prompt and returns null when nothing is selected; callers then just return.
    /// </summary>
    private BackupInfo? SelectedBackup()
    {
        var backup = BackupList.SelectedItem as BackupInfo;
        if (backup == null)
        {
            OverlayDialog.Show(this, "Select a backup first.", "Backups");
        }
        return backup;
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // A backup holds the licence state, so a demo install may not restore one.
        if (_vm.IsDemoMode)
        {
            OverlayDialog.Show(this, "Please purchase MelmeDor Pro to unlock all features. Visit https://www.store.example to purchase.", "MelmeDor");
            return;
        }

        if (SelectedBackup() is not { } backup
            || !OverlayDialog.Confirm(this, $"Restore the backup from {backup.Summary}?{Environment.NewLine}{Environment.NewLine}Settings, library, playlists, photo and video details and license state will be replaced. The current data is backed up first.", "Restore Backup?"))
        {
            return;
        }

        // Returns whether the restore fully succeeded; that result is used only for the final
        // message.
        var restored = _vm.BackupManager.RestoreBackup(backup, _vm.Config);
        // Even a partly failed restore may have replaced files, so the saved data is read again
        // either way.
        _vm.ReloadSavedData();
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.ApplyTheme(_vm.Config.DarkMode);
            window.ApplyWallpaper();
            window.UpdateActivationFooter();
        }
        // The controls are filled again from the config that was just reloaded, so the page shows
        // the restored values.
        LoadSettings();
        RefreshBackups();
        // Shows the activation service's current snapshot rather than starting a new check.
        ShowLicense(_vm.ActivationService.Current);
        OverlayDialog.Show(this, restored ? "Backup restored." : "The backup could not be fully restored.", "Backups");
    }

    private void DeleteBackup_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedBackup() is not { } backup || !OverlayDialog.Confirm(this, $"Delete the backup from {backup.Summary}?", "Delete Backup?"))
        {
            return;
        }

        // The list is refreshed even when the delete fails, so it shows what is really on disk.
        if (!_vm.BackupManager.DeleteBackup(backup))
        {
            OverlayDialog.Show(this, "The backup could not be deleted.", "Backups");
        }
        RefreshBackups();
    }

    private async void GenerateThumbnails_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the run is in progress, so two generation runs cannot
        // overlap from this page.
        GenerateThumbnailsButton.IsEnabled = false;
        // A Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // lambda can set the TextBlock directly.
        var progress = new Progress<string>(text => ThumbnailStatusText.Text = text);
        // A copy of the library is passed, since a scan may change the collection while this runs.
        var (created, skipped, failed, error) = await _vm.ThumbnailService.GenerateMissingVideoThumbnailsAsync(_vm.Library.ToList(), progress);
        GenerateThumbnailsButton.IsEnabled = true;
        if (error != null)
        {
            ThumbnailStatusText.Text = error;
            OverlayDialog.Show(this, error, "Video Thumbnails");
            return;
        }

        ThumbnailStatusText.Text = $"Video thumbnails: {created} created, {skipped} already there, {failed} failed.";
    }

    private void CleanThumbnails_Click(object sender, RoutedEventArgs e)
    {
        // This runs synchronously, so the page waits until the clean-up returns.
        var (deleted, active, failed) = _vm.ThumbnailService.CleanUnusedVideoThumbnails(_vm.Library.ToList());
        ThumbnailStatusText.Text = $"Unused video thumbnails: {deleted} removed, {active} in use, {failed} could not be removed.";
    }

    private async void FindDuplicates_Click(object sender, RoutedEventArgs e)
    {
        // The using disposes the source only after the finally block has cleared _duplicateScan,
        // so CancelDuplicates_Click never cancels a disposed source.
        using var scan = new CancellationTokenSource();
        _duplicateScan = scan;
        FindDuplicatesButton.IsEnabled = false;
        CancelDuplicatesButton.IsEnabled = true;
        DuplicateList.ItemsSource = null;
        // Each check box turns one media kind on or off for the scan.
        var scope = new DuplicateScanScope(DuplicatePhotosCheck.IsChecked == true, DuplicateVideosCheck.IsChecked == true, DuplicateMusicCheck.IsChecked == true);
        var progress = new Progress<string>(text => DuplicateStatusText.Text = text);
        try
        {
            var groups = await _vm.DuplicateFileScanner.FindDuplicatesAsync(_vm.Config, scope, progress, scan.Token);
            DuplicateList.ItemsSource = groups;
            // WastedBytes is summed over all groups and formatted with group separators, for
            // example 1234567 shows as "1,234,567" in an English culture.
            DuplicateStatusText.Text = groups.Count == 0
                ? "No duplicate files found."
                : $"{groups.Count} groups of duplicate files, {groups.Sum(group => group.WastedBytes):N0} bytes in extra copies.";
        }
        catch (OperationCanceledException)
        {
            DuplicateStatusText.Text = "Duplicate search cancelled.";
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Duplicate search failed.", ex);
            DuplicateStatusText.Text = "Duplicate search failed: " + ex.Message;
        }
        finally
        {
            // The field and buttons are reset on success, cancellation and failure alike, so
            // another scan can be started.
            _duplicateScan = null;
            FindDuplicatesButton.IsEnabled = true;
            CancelDuplicatesButton.IsEnabled = false;
        }
    }

    private void CancelDuplicates_Click(object sender, RoutedEventArgs e)
    {
        _duplicateScan?.Cancel();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Activate and Check Now are disabled together, so the two licence requests cannot
        // overlap.
        SetLicenseButtonsEnabled(false);
        var snapshot = await _vm.ActivationService.ActivateAsync(EmailBox.Text, LicenseKeyBox.Text);
        SetLicenseButtonsEnabled(true);
        ShowLicense(snapshot);
        OverlayDialog.Show(this, snapshot.Message, "License");
        ReportLicense(snapshot);
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        SetLicenseButtonsEnabled(false);
        var snapshot = await _vm.ActivationService.RefreshOnlineAsync();
        SetLicenseButtonsEnabled(true);
        ShowLicense(snapshot);
        OverlayDialog.Show(this, snapshot.Message, "License");
        ReportLicense(snapshot);
    }

    private void SetLicenseButtonsEnabled(bool enabled)
    {
        ActivateButton.IsEnabled = enabled;
        CheckNowButton.IsEnabled = enabled;
    }

    /// <summary>
    /// A page opened locked hands the result to RefreshLicenseLock, which leaves Settings once the
    /// trial is no longer expired; otherwise only the footer is updated.
    /// </summary>
    private void ReportLicense(ActivationSnapshot snapshot)
    {
        // When the page is not hosted in a MainWindow, the snapshot is shown on this page only.
        if (Window.GetWindow(this) is not MainWindow window)
        {
            return;
        }

        if (_licenseLocked)
        {
            window.RefreshLicenseLock(snapshot);
        }
        else
        {
            window.UpdateActivationFooter(snapshot);
        }
    }

    private void ShowLicense(ActivationSnapshot snapshot)
    {
        // Activation takes priority over an expired trial. For example, IsActivated false,
        // IsDemoTrialExpired true and Status "x" give "Demo ended (x)".
        var edition = snapshot.IsActivated ? "MelmeDor Pro" : snapshot.IsDemoTrialExpired ? "Demo ended" : "Demo";
        LicenseStatusText.Text = string.IsNullOrWhiteSpace(snapshot.Status) ? edition : $"{edition} ({snapshot.Status})";
        LicenseMessageText.Text = snapshot.Message;
        LicenseDetailsText.Text = string.Join(Environment.NewLine,
            "Product: " + Show(snapshot.Product),
            "License number: " + Show(snapshot.MaskedActivationKey),
            $"Devices: {snapshot.DeviceCount} of {snapshot.MaxDevices}",
            "Device ID: " + Show(snapshot.DeviceId),
            "Last valid check: " + Show(snapshot.LastValidCheckUtc),
            "Next check: " + Show(snapshot.NextCheckUtc),
            "Last attempt: " + Show(snapshot.LastAttemptUtc),
            "Grace period ends: " + Show(snapshot.GraceEndsUtc),
            "Demo started: " + Show(snapshot.DemoStartedUtc),
            "Demo ends: " + Show(snapshot.DemoExpiresUtc));
        // The email is filled only into an empty box, so text the user has typed is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(EmailBox.Text))
        {
            EmailBox.Text = snapshot.Email;
        }
    }

    /// <summary>
    /// Blank or whitespace values are shown as "-".
    /// </summary>
    private static string Show(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;

    /// <summary>
    /// A UTC time is converted to local time and shown in the current culture's short date and time
    /// format ("g"); null is shown as "-".
    /// </summary>
    private static string Show(DateTime? utc) => utc?.ToLocalTime().ToString("g") ?? "-";
}
