/*
 * Runs the main window of a media gallery: it hosts one page at a time, drives the music bar,
 * search and sort controls, music casting and a busy overlay, all bound to a single MainViewModel.
 * Startup checks activation once the window is idle, and an expired trial locks navigation to the
 * settings page's license tab until RefreshLicenseLock lifts it. Search and sort changes store
 * their values on the view model and then ask the current page to refresh, if it implements
 * ISearchRefreshable. Music casting is tracked by a local flag that counts only while the cast
 * service also reports casting; the music bar is redrawn from both on every player event and every
 * half-second tick.
 */
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;
using AdvancedMediaGallery.Views;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace AdvancedMediaGallery
{
    public partial class MainWindow : Window
    {
        private const string DefaultWallpaperResource = "pack://application:,,,/Assets/default-wallpaper.png";

        /// <summary>
        /// Set while UpdateMusicBar writes the seek slider, so MusicSeek_ValueChanged can tell
        /// program updates from user seeks.
        /// </summary>
        private bool _updatingSeekSlider;
        /// <summary>
        /// True between a left press on the volume slider and its release; while set,
        /// UpdateMusicBar leaves the slider alone so it does not jump back under the pointer.
        /// </summary>
        private bool _volumeDragging;
        private bool _appFullscreen;
        /// <summary>
        /// Marks that the current page's search state was captured on the first non-empty query;
        /// ClearSearch resets it, so each search session captures once.
        /// </summary>
        private bool _searchStateCaptured;
        /// <summary>
        /// True once music was sent to a cast device from this window; it only takes effect
        /// together with CastService.IsCasting, so a cast that ended elsewhere falls back to local
        /// controls.
        /// </summary>
        private bool _castingMusicQueue;
        /// <summary>
        /// Cast play/pause is tracked here rather than read from the device, so it flips only after
        /// a pause or play command succeeds.
        /// </summary>
        private bool _castMusicPaused;
        /// <summary>
        /// While true, Navigate redirects every page except Settings to the license settings.
        /// </summary>
        private bool _licensePageLocked;
        /// <summary>
        /// Nesting count for the busy overlay, so it is hidden only when the outermost
        /// RunWithBusyOverlayAsync finishes.
        /// </summary>
        private int _busyDepth;
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaCaptionColor = 35;
        private const int DwmwaTextColor = 36;
        private readonly MainViewModel _vm = new();
        /// <summary>
        /// Polls the music player twice a second so the position, time and seek bar advance between
        /// player events.
        /// </summary>
        private readonly DispatcherTimer _playerTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Starts empty so the first music bar update always loads a cover.
        /// </summary>
        private string _lastNowPlayingCoverKey = "";

        /// <summary>
        /// Raised by the overlay's cancel button; the window only forwards the request and leaves
        /// the stopping of the work to its subscribers.
        /// </summary>
        public event EventHandler? ConversionCancelRequested;

        public MainWindow()
        {
            // The theme is applied before InitializeComponent, so the window's elements are
            // created with it already in place.
            App.ApplyTheme(_vm.Config.DarkMode);
            InitializeComponent();
            Title = AppInfo.TitleVersion;
            DataContext = _vm;
            _vm.MusicPlayer.StateChanged += UpdateMusicBar;
            _vm.Library.CollectionChanged += delegate { UpdateMediaCounts(); };
            _playerTimer.Tick += (_, _) => UpdateMusicBar();
            _playerTimer.Start();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            // The title bar colors need a native window handle, which exists only from
            // SourceInitialized on, so the dark title bar is applied there instead of here.
            SourceInitialized += (_, _) => ApplyTheme(_vm.Config.DarkMode);
            ApplyWallpaper();
            UpdateMediaCounts();
            UpdateActivationFooter();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Awaiting an empty operation at ApplicationIdle priority lets the window finish its
            // first render before the activation check and library work begin.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

            var activation = await _vm.ActivationService.CheckIfDueOnStartupAsync();
            // An expired trial skips loading the cached library and forces the settings page; the
            // dialog below then ends startup early, before any auto-scan.
            _licensePageLocked = activation.IsDemoTrialExpired;
            UpdateActivationFooter(activation);

            if (!_licensePageLocked)
                _vm.EnsureCachedLibraryLoaded();

            // Locked goes to Settings; otherwise an existing config picks its startup page, and
            // with no config yet (first run) Settings opens.
            Navigate(_licensePageLocked ? "Settings" : _vm.ConfigManager.Exists ? _vm.Config.DefaultStartupPage : "Settings");

            if (activation.IsDemoTrialExpired)
            {
                OverlayDialog.Show(this, activation.Message, AppInfo.Name);
                return;
            }

            // The activation problem is reported only when an email is on record.
            if (activation.HasActivationProblem && !string.IsNullOrWhiteSpace(activation.Email))
            {
                OverlayDialog.Show(this, "Activation problem: " + activation.Message, AppInfo.Name);
            }

            // The auto-scan forces the overlay whatever the library size, then refreshes the open
            // page's search results against the new library.
            if (_vm.ConfigManager.Exists && _vm.Config.AutoScanOnStartup)
            {
                await RunWithBusyOverlayAsync(async () =>
                {
                    await _vm.ScanAsync();
                    if (PageHost.Content is ISearchRefreshable refreshable)
                        refreshable.RefreshSearch(false);
                }, force: true, message: "Library is loading...");
            }

            UpdateMediaCounts();
        }

        public void Navigate(string page)
        {
            try
            {
                // The lock is enforced here, so every caller, including nav buttons and
                // RefreshLicenseLock, is redirected with a message when the page is not Settings.
                if (_licensePageLocked && page != "Settings")
                {
                    OverlayDialog.Show(this, "Your MelmeDor demo period has ended. Please purchase MelmeDor Pro or enter your license to continue. Visit https://www.store.example to purchase.", AppInfo.Name);
                    page = "Settings";
                }

                if (!_licensePageLocked && page != "Settings")
                {
                    _vm.EnsureCachedLibraryLoaded();
                }

                // The filter is set before the page is built, so the new page sees the matching
                // media type; pages without a type clear it to null.
                _vm.FilterType = page switch
                {
                    "Photos" => MediaType.Photo,
                    "Videos" => MediaType.Video,
                    "Music" => MediaType.Music,
                    _ => null
                };

                PageHost.Content = page switch
                {
                    "Photos" => new PhotosPage(_vm),
                    "Videos" => new VideosPage(_vm),
                    "Music" => new MusicPage(_vm),
                    "Playlists" => new PlaylistsPage(_vm),
                    "Settings" => new SettingsPage(_vm, _licensePageLocked ? "License" : "General", _licensePageLocked),
                    _ => new HomePage(_vm)
                };
                CastUiHelper.CleanupCastOverlays(this);
                RefreshAppSurfaceAsync();
            }
            catch (Exception ex)
            {
                // Any failure while building the page is logged, reported, and replaced by
                // HomePage, so the host is never left empty.
                _vm.Logger.Log($"Navigation failed for {page}.", ex);
                OverlayDialog.Show(this, $"{page} could not be opened. Details were saved to {AppInfo.Name}.log.", AppInfo.Name);
                PageHost.Content = new HomePage(_vm);
            }
        }

        public void ApplyWallpaper()
        {
            try
            {
                if (_vm.Config.NoWallpaper)
                {
                    WallpaperLayer.Background = null;
                    return;
                }

                // An empty or missing custom wallpaper path falls back to the packed default
                // image; a load failure below clears the background instead of throwing.
                var source = !string.IsNullOrWhiteSpace(_vm.Config.WallpaperPath) && File.Exists(_vm.Config.WallpaperPath)
                    ? new Uri(_vm.Config.WallpaperPath)
                    : new Uri(DefaultWallpaperResource, UriKind.Absolute);

                WallpaperLayer.Background = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(source))
                {
                    Stretch = Stretch.UniformToFill,
                    Opacity = 0.85
                };
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Wallpaper could not be loaded.", ex);
                WallpaperLayer.Background = null;
            }
        }

        public void UpdateActivationFooter(Models.ActivationSnapshot? snapshot = null)
        {
            // With no snapshot given, the service's current state is used; this also resets the
            // navigation lock, so the footer and the lock always move together.
            snapshot ??= _vm.ActivationService.Current;
            _licensePageLocked = snapshot.IsDemoTrialExpired;
            EditionFooterRun.Text = snapshot.IsActivated ? "MelmeDor™ PRO" : "MelmeDor™ DEMO";
        }

        /// <summary>
        /// Called after a background license check completes.
        /// Updates the footer and, when the trial is not expired while the
        /// settings page is shown, returns to the startup page.
        /// </summary>
        public void RefreshLicenseLock(ActivationSnapshot snapshot)
        {
            UpdateActivationFooter(snapshot);
            // Leaving settings happens only when the license page is on screen, so a valid license
            // check does not pull the user off another page.
            if (!snapshot.IsDemoTrialExpired && PageHost.Content is SettingsPage)
            {
                _vm.EnsureCachedLibraryLoaded();
                Navigate(_vm.ConfigManager.Exists ? _vm.Config.DefaultStartupPage : "Settings");
            }
        }

        public void ApplyTheme(bool darkMode)
        {
            App.ApplyTheme(darkMode);
            ApplyTitleBarTheme(darkMode);
        }

        public void ShowConversionOverlay(string message, double? percent = null)
        {
            AppConversionProgressText.Text = string.IsNullOrWhiteSpace(message) ? "Converting video..." : message;
            // A null percent shows an indeterminate bar; a given value is clamped, so 130 shows as
            // 100 and -5 as 0.
            AppConversionProgressBar.IsIndeterminate = !percent.HasValue;
            AppConversionProgressBar.Value = percent.HasValue
                ? Math.Clamp(percent.Value, 0, 100)
                : 0;
            AppConversionOverlay.Visibility = Visibility.Visible;
            AppConversionOverlay.IsHitTestVisible = true;
            // Layout is forced now so the overlay is measured and placed before the caller's work
            // continues.
            AppConversionOverlay.UpdateLayout();
        }

        private void CancelConversion_Click(object sender, RoutedEventArgs e)
        {
            ConversionCancelRequested?.Invoke(this, EventArgs.Empty);
        }

        public void HideConversionOverlay()
        {
            AppConversionOverlay.Visibility = Visibility.Collapsed;
            AppConversionOverlay.IsHitTestVisible = false;
            AppConversionProgressText.Text = "";
            AppConversionProgressBar.IsIndeterminate = true;
            AppConversionProgressBar.Value = 0;
        }

        private async void Nav_Click(object sender, RoutedEventArgs e)
            => await RunWithBusyOverlayAsync(() =>
            {
                Navigate((string)((Button)sender).Tag);
            }, message: "Updating library view...");

        private async void Rescan_Click(object sender, RoutedEventArgs e)
        {
            await RunWithBusyOverlayAsync(async () =>
            {
                // A backup runs before the scan only when the app is activated and both backup
                // settings are on.
                if (_vm.IsProActivated && _vm.Config.BackupEnabled && _vm.Config.BackupBeforeRescan)
                    _vm.BackupManager.CreateBackup(_vm.Config, "backup");
                await _vm.ScanAsync();
                UpdateMediaCounts();
                if (PageHost.Content is ISearchRefreshable refreshable)
                    refreshable.RefreshSearch(false);
            }, force: true, message: "Library is loading...");
        }

        private void AppFullscreen_Click(object sender, RoutedEventArgs e) => ToggleAppFullscreen();

        private async void Search_Click(object sender, RoutedEventArgs e) => await SubmitSearch();
        private async void ClearSearch_Click(object sender, RoutedEventArgs e) => await ClearSearch();
        /// <summary>
        /// Every keystroke submits a search, so results follow typing without Enter.
        /// </summary>
        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => await SubmitSearch();
        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                await SubmitSearch();
                e.Handled = true;
            }
        }

        private Task SubmitSearch()
        {
            return RunWithBusyOverlayAsync(() =>
            {
                var query = SearchBox.Text.Trim();
                // Only the first non-empty query of a session captures the page's state; later
                // queries reuse it until ClearSearch resets the flag.
                if (!string.IsNullOrWhiteSpace(query) && !_searchStateCaptured)
                {
                    if (PageHost.Content is ISearchRefreshable capturable)
                    {
                        capturable.CaptureSearchState();
                        _searchStateCaptured = true;
                    }
                }
                _vm.SearchText = query;
                if (PageHost.Content is ISearchRefreshable refreshable)
                    refreshable.RefreshSearch(!string.IsNullOrWhiteSpace(query));
            }, message: "Updating library view...");
        }

        private Task ClearSearch()
        {
            return RunWithBusyOverlayAsync(() =>
            {
                SearchBox.Text = "";
                _vm.SearchText = "";
                if (PageHost.Content is ISearchRefreshable refreshable)
                    refreshable.ClearSearch();
                // Resetting the flag lets the next non-empty query capture the page state afresh.
                _searchStateCaptured = false;
            }, message: "Updating library view...");
        }

        private async void SortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SortBox.SelectedItem is not ComboBoxItem item)
                return;
            // When PageHost is not set yet, only the sort key is stored, with no overlay or page
            // refresh.
            if (PageHost is null)
            {
                // A ComboBoxItem whose content gives no text sorts by "Name".
                _vm.SortBy = item.Content.ToString() ?? "Name";
                return;
            }
            await RunWithBusyOverlayAsync(() =>
            {
                _vm.SortBy = item.Content.ToString() ?? "Name";
                if (PageHost.Content is ISearchRefreshable refreshable)
                    refreshable.RefreshSearch(true);
            }, message: "Updating library view...");
        }

        private async void SortDir_Click(object sender, RoutedEventArgs e)
        {
            await RunWithBusyOverlayAsync(() =>
            {
                _vm.SortAscending = !_vm.SortAscending;
                SortDirButton.Content = _vm.SortAscending ? "Asc" : "Desc";
                // The "Active" tag marks descending order, the same marker the other buttons use
                // when switched on.
                SortDirButton.Tag = _vm.SortAscending ? null : "Active";
                if (PageHost.Content is ISearchRefreshable refreshable)
                    refreshable.RefreshSearch(true);
            }, message: "Updating library view...");
        }

        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            // While a music cast is live, the button controls the device instead of local
            // playback.
            if (_castingMusicQueue && _vm.CastService.IsCasting)
            {
                await ToggleCastMusicPlaybackAsync();
                return;
            }

            _vm.MusicPlayer.Toggle();
        }

        private async void PrevMusic_Click(object sender, RoutedEventArgs e)
        {
            if (_castingMusicQueue && _vm.CastService.IsCasting)
            {
                // The queue moves back without local playback, and the new current track is then
                // sent to the device.
                _vm.MusicPlayer.Previous(play: false);
                await CastCurrentMusicTrackAsync();
                return;
            }

            _vm.MusicPlayer.Previous();
        }

        private async void NextMusic_Click(object sender, RoutedEventArgs e)
        {
            if (_castingMusicQueue && _vm.CastService.IsCasting)
            {
                _vm.MusicPlayer.Next(play: false);
                await CastCurrentMusicTrackAsync();
                return;
            }

            _vm.MusicPlayer.Next();
        }

        private void AddToPlaylist_Click(object sender, RoutedEventArgs e)
        {
            var track = _vm.MusicPlayer.CurrentTrack;
            if (track is null)
            {
                OverlayDialog.Show(this, "Start a song first, then add it to a playlist.", AppInfo.Name);
                return;
            }

            if (_vm.Playlists.Count == 0)
            {
                OverlayDialog.Show(this, "Create a playlist first before adding songs.", AppInfo.Name);
                return;
            }

            var playlist = PickPlaylist("Add Song To Playlist", "Add", _vm.Playlists);
            if (playlist is null)
                return;

            if (_vm.IsDemoMode && playlist.TrackPaths.Count >= 10
                && !playlist.TrackPaths.Any(path => string.Equals(path, track.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                OverlayDialog.Show(this, "Please purchase MelmeDor Pro to unlock all features. Visit https://www.store.example to purchase.", AppInfo.Name);
                return;
            }

            if (!playlist.TrackPaths.Any(path => string.Equals(path, track.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                playlist.TrackPaths.Add(track.FilePath);
                _vm.PlaylistManager.Save(_vm.Playlists);
            }

            OverlayDialog.Show(this, $"Added to {playlist.Name}.", AppInfo.Name);
        }

        private void Shuffle_Click(object sender, RoutedEventArgs e)
        {
            _vm.MusicPlayer.Shuffle = !_vm.MusicPlayer.Shuffle;
            UpdateMusicBar();
        }

        private void Repeat_Click(object sender, RoutedEventArgs e)
        {
            _vm.MusicPlayer.Repeat = !_vm.MusicPlayer.Repeat;
            UpdateMusicBar();
        }

        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            _vm.MusicPlayer.IsMuted = !_vm.MusicPlayer.IsMuted;
            UpdateMusicBar();
        }

        private async void CastMusic_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.CastService.IsCasting)
            {
                if (_castingMusicQueue)
                {
                    // A music cast is ended and its state reset only if the stop reports success;
                    // either way the method returns without starting a new cast.
                    if (await CastUiHelper.StopCastingAsync(_vm.CastService, _vm.Logger, this))
                    {
                        ResetMusicCastState();
                        await RefreshAppSurfaceAsync();
                    }
                    return;
                }

                // A cast of other media is stopped whatever the result, and the method goes on to
                // cast the current track.
                await CastUiHelper.StopCastingAsync(_vm.CastService, _vm.Logger, this);
                ResetMusicCastState();
                await RefreshAppSurfaceAsync();
            }

            var track = _vm.MusicPlayer.CurrentTrack;
            if (track is null)
            {
                OverlayDialog.Show(this, "Start a music track first, then cast it.", AppInfo.Name);
                return;
            }

            // Local playback is paused while a device is chosen and resumed if no device is
            // returned, so a cancelled cast leaves music as it was.
            var musicWasPlaying = _vm.MusicPlayer.IsPlaying;
            if (musicWasPlaying)
                _vm.MusicPlayer.Pause();
            CastUiHelper.CleanupCastOverlays(this);
            await RefreshAppSurfaceAsync();
            var device = await CastUiHelper.CastMediaAsync(_vm.CastService, track, _vm.Logger, this);
            if (device is null)
            {
                if (musicWasPlaying)
                    _vm.MusicPlayer.Play();
                await RefreshAppSurfaceAsync();
                return;
            }

            CastMusicButton.Content = $"Stop Cast ({DisplayCastDeviceName(device)})";
            CastMusicButton.Tag = "Active";
            _castingMusicQueue = true;
            _castMusicPaused = false;
            UpdateMusicBar();
        }

        public bool IsMusicCastingActive => _castingMusicQueue && _vm.CastService.IsCasting;

        public async Task StartCastingPlaylistAsync(Playlist playlist)
        {
            // Each playlist path is matched case-insensitively to a music item in the library;
            // paths with no match are dropped and playlist order is kept, so three paths with one
            // missing give two tracks.
            var tracks = playlist.TrackPaths
                .Select(path => _vm.Library.FirstOrDefault(item => item.MediaType == MediaType.Music &&
                    string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                .Where(item => item is not null)
                .Cast<MediaItem>()
                .ToList();

            if (tracks.Count == 0)
            {
                OverlayDialog.Show(this, "This playlist does not have any available songs.", AppInfo.Name);
                return;
            }

            // Any running cast is stopped first, so the playlist replaces whatever was being cast.
            if (_vm.CastService.IsCasting)
            {
                await CastUiHelper.StopCastingAsync(_vm.CastService, _vm.Logger, this);
                ResetMusicCastState();
                await RefreshAppSurfaceAsync();
            }

            // The queue is built from the resolved tracks, starting at the first, and that track
            // is loaded locally before the cast, so Next and Previous walk the playlist.
            _vm.MusicPlayer.SetQueue(tracks, tracks[0]);
            _vm.MusicPlayer.Load(tracks[0], tracks);

            CastUiHelper.CleanupCastOverlays(this);
            await RefreshAppSurfaceAsync();
            var device = await CastUiHelper.CastMediaAsync(_vm.CastService, tracks[0], _vm.Logger, this);
            if (device is null)
            {
                await RefreshAppSurfaceAsync();
                return;
            }

            // After a successful cast, local playback is paused so the audio plays only on the
            // device.
            _vm.MusicPlayer.Pause();
            _castingMusicQueue = true;
            _castMusicPaused = false;
            CastMusicButton.Content = $"Stop Cast ({DisplayCastDeviceName(device)})";
            CastMusicButton.Tag = "Active";
            UpdateMusicBar();
        }

        public async Task<bool> PlayPlaylistOnActiveCastAsync(Playlist playlist)
        {
            // False means nothing was done because no music cast is active; true means the request
            // was handled here, including the empty-playlist case.
            if (!IsMusicCastingActive)
                return false;

            var tracks = playlist.TrackPaths
                .Select(path => _vm.Library.FirstOrDefault(item => item.MediaType == MediaType.Music &&
                    string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                .Where(item => item is not null)
                .Cast<MediaItem>()
                .ToList();

            if (tracks.Count == 0)
            {
                OverlayDialog.Show(this, "This playlist does not have any available songs.", AppInfo.Name);
                return true;
            }

            _vm.MusicPlayer.SetQueue(tracks, tracks[0]);
            _vm.MusicPlayer.Load(tracks[0], tracks);
            await CastCurrentMusicTrackAsync();
            // A failed send has already left casting mode, so the button is not marked again.
            if (_castingMusicQueue && _vm.CastService.CurrentDevice is not null)
            {
                CastMusicButton.Content = $"Stop Cast ({DisplayCastDeviceName(_vm.CastService.CurrentDevice)})";
                CastMusicButton.Tag = "Active";
                _castingMusicQueue = true;
                _castMusicPaused = false;
                UpdateMusicBar();
            }
            return true;
        }

        private async Task CastCurrentMusicTrackAsync()
        {
            var track = _vm.MusicPlayer.CurrentTrack;
            // With no current track or no connected device this does nothing.
            if (track is null || _vm.CastService.CurrentDevice is null)
                return;

            try
            {
                await _vm.CastService.CastAsync(_vm.CastService.CurrentDevice, track);
                // The local player is paused on each successful send, and the cast is marked as
                // playing.
                _vm.MusicPlayer.Pause();
                _castMusicPaused = false;
                UpdateMusicBar();
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Music cast could not move to the selected song.", ex);
                // A failed send ends cast mode locally, so the controls return to local playback.
                ResetMusicCastState();
                OverlayDialog.Show(this, "MelmeDor could not send that song to the cast device. Casting was stopped.", AppInfo.Name);
                UpdateMusicBar();
            }
        }

        private async Task ToggleCastMusicPlaybackAsync()
        {
            try
            {
                // The command sent is chosen from the local paused flag, and the flag flips only
                // after the command succeeds, so a failed command leaves it as it was.
                if (_castMusicPaused)
                {
                    await _vm.CastService.PlayCurrentAsync();
                    _castMusicPaused = false;
                }
                else
                {
                    await _vm.CastService.PauseCurrentAsync();
                    _castMusicPaused = true;
                }
                UpdateMusicBar();
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Cast playback command failed.", ex);
                OverlayDialog.Show(this, "MelmeDor could not control playback on the cast device.", AppInfo.Name);
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => _vm.MusicPlayer.Volume = e.NewValue;

        private void VolumeSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _volumeDragging = true;
            // Capturing the mouse keeps the move and release events coming when the pointer leaves
            // the slider during a drag.
            VolumeSlider.CaptureMouse();
            SetSliderToClick(VolumeSlider, e);
            _vm.MusicPlayer.Volume = VolumeSlider.Value;
            // Handling the press stops the Slider's own click behavior, so the thumb jumps
            // straight to the pointer.
            e.Handled = true;
        }

        private void VolumeSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves count only during a drag that started on the slider with the left button still
            // down.
            if (!_volumeDragging || e.LeftButton != MouseButtonState.Pressed)
                return;

            SetSliderToMouse(VolumeSlider, e);
            _vm.MusicPlayer.Volume = VolumeSlider.Value;
            e.Handled = true;
        }

        private void VolumeSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_volumeDragging)
                return;

            SetSliderToClick(VolumeSlider, e);
            _vm.MusicPlayer.Volume = VolumeSlider.Value;
            VolumeSlider.ReleaseMouseCapture();
            _volumeDragging = false;
            e.Handled = true;
        }

        private void MusicSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only user seeks change the position: program writes are excluded by the flag, and
            // the slider must hold the mouse capture. The value is a 0–1 ratio, so a 200-second
            // track at 0.25 seeks to 50 seconds.
            if (!_updatingSeekSlider
                && MusicSeek.IsMouseCaptureWithin
                && _vm.MusicPlayer.Duration is TimeSpan duration)
            {
                _vm.MusicPlayer.Position = TimeSpan.FromSeconds(duration.TotalSeconds * e.NewValue);
            }
        }

        private void MusicSeek_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Seeking needs a known, positive duration; without one the click is left to the
            // Slider.
            if (_vm.MusicPlayer.Duration is not { TotalSeconds: > 0 } duration)
                return;

            SetSliderToClick(MusicSeek, e);
            // The progress bar is moved with the seek slider at once, not left to wait for the
            // next timer tick.
            MusicProgress.Value = MusicSeek.Value;
            _vm.MusicPlayer.Position = TimeSpan.FromSeconds(duration.TotalSeconds * MusicSeek.Value);
            e.Handled = true;
        }

        private void ToggleAppFullscreen()
        {
            _appFullscreen = !_appFullscreen;
            if (_appFullscreen)
            {
                // Leaving fullscreen restores a bordered window in the Normal state, not any
                // earlier maximized state.
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
                AppFullscreenButton.Content = "Exit App Fullscreen";
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;
                AppFullscreenButton.Content = "App Fullscreen";
            }
            AppFullscreenButton.Tag = _appFullscreen ? "Active" : null;
        }

        private void UpdateMediaCounts()
        {
            // Each media type is counted in its own pass over the library.
            MediaCountText.Text = $"Photos: {_vm.Library.Count(i => i.MediaType == MediaType.Photo)}{Environment.NewLine}" +
                                  $"Videos: {_vm.Library.Count(i => i.MediaType == MediaType.Video)}{Environment.NewLine}" +
                                  $"Music: {_vm.Library.Count(i => i.MediaType == MediaType.Music)}";
        }

        private void UpdateMusicBar()
        {
            // Dispatcher.Invoke runs the update on the UI thread whichever thread raises
            // StateChanged; called from the UI thread, it runs inline.
            Dispatcher.Invoke(() =>
            {
                var track = _vm.MusicPlayer.CurrentTrack;
                NowPlayingTitle.Text = track?.DisplayTitle ?? "No track playing";
                // The cover is reloaded only when the track's path changes, so the twice-a-second
                // tick does not reload it; with no track, the "__generic__" key makes the generic
                // cover load once.
                var coverKey = track?.FilePath ?? "__generic__";
                if (!string.Equals(_lastNowPlayingCoverKey, coverKey, StringComparison.OrdinalIgnoreCase))
                {
                    NowPlayingCover.Source = _vm.AlbumCoverService.LoadCoverImage(track);
                    _lastNowPlayingCoverKey = coverKey;
                }
                // Blank parts are dropped before joining, so a track with only a duration shows
                // just that.
                var trackInfo = track is null ? "" : string.Join("  ", new[] { track.DisplayArtist, track.Album, track.DisplayDuration }.Where(value => !string.IsNullOrWhiteSpace(value)));
                NowPlayingMeta.Text = _castingMusicQueue && _vm.CastService.IsCasting
                    ? string.IsNullOrWhiteSpace(trackInfo) ? "Casting playlist" : "Casting playlist  " + trackInfo
                    : trackInfo;
                PlayPauseButton.Content = _castingMusicQueue && _vm.CastService.IsCasting
                    ? _castMusicPaused ? "Cast Play" : "Cast Pause"
                    : _vm.MusicPlayer.IsPlaying ? "Pause" : "Play";
                // && binds tighter than ||, so the button is Active when a cast is playing or the
                // local player is playing.
                PlayPauseButton.Tag = _castingMusicQueue && _vm.CastService.IsCasting && !_castMusicPaused || _vm.MusicPlayer.IsPlaying
                    ? "Active"
                    : null;
                ShuffleButton.Content = _vm.MusicPlayer.Shuffle ? "Shuffle On" : "Shuffle Off";
                ShuffleButton.Tag = _vm.MusicPlayer.Shuffle ? "Active" : null;
                RepeatButton.Content = _vm.MusicPlayer.Repeat ? "Repeat On" : "Repeat Off";
                RepeatButton.Tag = _vm.MusicPlayer.Repeat ? "Active" : null;
                // The seek and progress bars hold a 0–1 ratio: 30 seconds into a 120-second track
                // gives 0.25. Without a positive duration, only the progress bar is reset and the
                // time text is left as it was.
                if (_vm.MusicPlayer.Duration is { TotalSeconds: > 0 } duration)
                {
                    _updatingSeekSlider = true;
                    var ratio = _vm.MusicPlayer.Position.TotalSeconds / duration.TotalSeconds;
                    MusicSeek.Value = ratio;
                    MusicProgress.Value = ratio;
                    _updatingSeekSlider = false;
                    MusicTime.Text = $"{_vm.MusicPlayer.Position:mm\\:ss}/{duration:mm\\:ss}";
                }
                else
                {
                    MusicProgress.Value = 0;
                }
                if (!_volumeDragging)
                    VolumeSlider.Value = _vm.MusicPlayer.Volume;
                MuteButton.Content = _vm.MusicPlayer.IsMuted ? "Unmute" : "Mute";
                MuteButton.Tag = _vm.MusicPlayer.IsMuted ? "Active" : null;
            });
        }

        public Task RefreshAppSurfaceAsync()
            => OverlaySurfaceRefresher.RefreshAsync(RootSurface);

        private void ResetMusicCastState()
        {
            // This clears only this window's cast flags and button; it does not stop the device.
            _castingMusicQueue = false;
            _castMusicPaused = false;
            CastMusicButton.Content = "Cast";
            CastMusicButton.Tag = null;
            UpdateMusicBar();
        }

        private async Task RunWithBusyOverlayAsync(Action action, bool force = false, string message = "Updating library view...")
        {
            // Synchronous work is wrapped as a completed task, so both kinds share the async
            // overlay path.
            await RunWithBusyOverlayAsync(() =>
            {
                action();
                return Task.CompletedTask;
            }, force, message);
        }

        private async Task RunWithBusyOverlayAsync(Func<Task> action, bool force = false, string message = "Updating library view...")
        {
            var overlay = BusyOverlay;
            // The overlay appears when forced or when the library holds more than 1500 items; a
            // 1500-item library runs the action without it.
            var showOverlay = (force || _vm.Library.Count > 1500) && overlay is not null;
            if (showOverlay)
            {
                _busyDepth++;
                BusyMessageText.Text = message;
                overlay!.Visibility = Visibility.Visible;
                // Awaiting an empty Render-priority operation lets the overlay be drawn before the
                // action, which may block the UI thread.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            }

            try
            {
                await action();
            }
            finally
            {
                // Only the call that brings the depth to zero hides the overlay: two overlapping
                // calls go 1, 2, then 1 (still shown), then 0 (hidden). The reset to zero keeps a
                // stray extra decrement from leaving the count negative.
                if (showOverlay && --_busyDepth <= 0)
                {
                    _busyDepth = 0;
                    overlay!.Visibility = Visibility.Collapsed;
                    BusyMessageText.Text = "Updating library view...";
                }
            }
        }

        private static void SetSliderToClick(Slider slider, MouseButtonEventArgs e)
        {
            SetSliderToRatio(slider, e.GetPosition(slider).X);
        }

        private static void SetSliderToMouse(Slider slider, MouseEventArgs e)
        {
            SetSliderToRatio(slider, e.GetPosition(slider).X);
        }

        private static void SetSliderToRatio(Slider slider, double x)
        {
            // The width is floored at 1 so an unlaid-out slider cannot divide by zero. With width
            // 200, x 50 gives ratio 0.25, and on a 0–1 slider a value of 0.25; x -10 clamps to 0.
            var width = Math.Max(1, slider.ActualWidth);
            var ratio = Math.Clamp(x / width, 0, 1);
            slider.Value = slider.Minimum + ((slider.Maximum - slider.Minimum) * ratio);
        }

        private static string DisplayCastDeviceName(Models.CastDevice device)
        {
            if (!string.IsNullOrWhiteSpace(device.Name))
                return device.Name;
            return "Unknown Device";
        }

        /// <summary>
        /// The caller treats a null result as no choice and stops.
        /// </summary>
        private Playlist? PickPlaylist(string title, string actionText, IEnumerable<Playlist> playlists)
            => OverlayDialog.Pick(this, title, playlists, playlist => playlist.Name, actionText);

        private void ApplyTitleBarTheme(bool darkMode)
        {
            try
            {
                // The handle is only valid after SourceInitialized, which is why the theme is
                // applied from that event as well.
                var hwnd = new WindowInteropHelper(this).Handle;
                var useDarkMode = darkMode ? 1 : 0;
                // The HRESULT from each call is discarded, so an attribute the system rejects
                // leaves that part of the title bar at its default without an error.
                _ = DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));

                var captionColor = darkMode ? 0x181714 : 0xFDF8F5;
                var textColor = darkMode ? 0xF8F5F3 : 0x291F19;
                _ = DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref captionColor, sizeof(int));
                _ = DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref textColor, sizeof(int));
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Window title bar theme could not be applied.", ex);
            }
        }

        [DllImport("dwmapi.dll", SetLastError = false)]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // A backup is written on close only when the app is activated and both backup settings
            // are on; it runs synchronously before the window closes.
            if (_vm.IsProActivated && _vm.Config.BackupEnabled && _vm.Config.BackupOnClose)
                _vm.BackupManager.CreateBackup(_vm.Config, "backup");
        }
    }
}
