/*
 * Handles the video page's fallback paths and fullscreen modes, plus paging and category helpers.
 * When the built-in player fails, a code-built dialog returns the user's choice. The page can then
 * convert the file through the conversion service under an overlay, or play it with VLC. VLC runs
 * either embedded in the page, where TryVlcPlayer hides every other surface and sets the matching
 * _using* flag, or in a separate window with its own LibVLC instance. Each fullscreen method moves
 * or copies the current video into a borderless, topmost, maximized window and puts the page
 * player back when that window closes. Paging re-renders the list and scrolls it to the top at
 * several dispatcher priorities, and the category helpers compare names after trimming and
 * recasing them.
 */
using AdvancedMediaGallery.Services;
using Microsoft.Web.WebView2.Wpf;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibVlcPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// Builds the dialog in code and blocks on ShowDialog, so the button handlers have filled in
    /// the returned MissingCodecAction before it is returned.
    /// </summary>
    private MissingCodecAction ShowMissingCodecWindow()
    {
        var result = new MissingCodecAction();
        // The checkbox is read only inside the VLC, convert and cancel handlers, at the moment one
        // of them is clicked.
        var dontShow = new System.Windows.Controls.CheckBox { Content = "I understand. Do not show this prompt again.", Foreground = ThemeResourceHelper.Brush("TextBrush", System.Windows.Media.Colors.White), Margin = new Thickness(0,12,0,0) };
        var hevc = new System.Windows.Controls.Button { Content = "Microsoft HEVC", MinWidth = 96 };
        var klite = new System.Windows.Controls.Button { Content = "K-Lite Mega", MinWidth = 96 };
        var vlc = new System.Windows.Controls.Button { Content = "Play in VLC", MinWidth = 96 };
        var convert = new System.Windows.Controls.Button { Content = "Convert to MP4", MinWidth = 96 };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", MinWidth = 96 };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,24,0,0) };
        buttons.Children.Add(hevc); buttons.Children.Add(klite); buttons.Children.Add(vlc); buttons.Children.Add(convert); buttons.Children.Add(cancel);
        // Owner is the window hosting this page, which CenterOwner needs so the dialog opens over
        // it.
        var window = new System.Windows.Window { Title = "Missing Codec", Width = 560, Height = 360, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), Background = ThemeResourceHelper.Brush("PanelAltBrush", System.Windows.Media.Color.FromRgb(32,36,45)), Content = new System.Windows.Controls.StackPanel{ Margin=new Thickness(22), Children={
            new System.Windows.Controls.TextBlock{ Text="Windows Media Player could not play this file.", FontSize=20, FontWeight=System.Windows.FontWeights.SemiBold, Foreground=ThemeResourceHelper.Brush("TextBrush", System.Windows.Media.Colors.White), TextWrapping=System.Windows.TextWrapping.Wrap },
            new System.Windows.Controls.TextBlock{ Text="Windows may be missing the codec needed for this video. You can install additional codecs, or play this file externally with the VLC player included with MelmeDor.", Foreground=ThemeResourceHelper.Brush("TextBrush", System.Windows.Media.Color.FromRgb(216,222,232)), TextWrapping=System.Windows.TextWrapping.Wrap, Margin=new Thickness(0,12,0,0)},
            dontShow,
            buttons
        }}};
        // The two codec buttons only open a link and leave the dialog open, so the user can still
        // choose VLC, convert or cancel afterwards.
        hevc.Click += (_, _) => OpenCodecLink(MicrosoftHevcUrl);
        klite.Click += (_, _) => OpenCodecLink(KLiteCodecUrl);
        // Only the VLC button sets PlayInVlc and only the convert button ConvertToMp4; closing the
        // window with its title bar leaves every flag false, and the checkbox choice is then not kept.
        vlc.Click += (_, _) => { result.PlayInVlc = true; result.DontShowAgain = dontShow.IsChecked == true; window.Close(); };
        convert.Click += (_, _) => { result.ConvertToMp4 = true; result.DontShowAgain = dontShow.IsChecked == true; window.Close(); };
        cancel.Click += (_, _) => { result.DontShowAgain = dontShow.IsChecked == true; window.Close(); };
        // Blocks until one of the handlers calls Close or the user closes the window.
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// UseShellExecute lets the shell open the link with its default handler. A failure is logged
    /// and shown to the user rather than thrown, because this runs from a click handler.
    /// </summary>
    private void OpenCodecLink(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Could not open codec link: " + url, ex);
            ShowVideoMessage("MelmeDor could not open that codec link.", "MelmeDor");
        }
    }

    /// <summary>
    /// Converts the current video to an MP4 beside it under the app's conversion overlay, whose
    /// Cancel button stops FFmpeg, then rescans so the new file shows in the library.
    /// </summary>
    private async Task ConvertCurrentVideoToMp4Async()
    {
        // Needs both a current video and a hosting MainWindow, because the overlay and its cancel
        // event belong to that window. Without either, nothing happens.
        if (_currentVideo is null || Window.GetWindow(this) is not MainWindow window) return;
        // Copied to a local, so the conversion keeps working on the video that was selected when
        // it started.
        var video = _currentVideo;
        // The player holds the file open, so playback stops before FFmpeg reads it.
        StopPlayback();
        using var cancellation = new CancellationTokenSource();
        // The handler is kept in a variable so that the same delegate can be removed in the
        // finally block.
        EventHandler cancel = (_, _) => cancellation.Cancel();
        window.ConversionCancelRequested += cancel;
        // The bar stays indeterminate while the duration is still unknown.
        var progress = new Progress<VideoConversionProgress>(p => window.ShowConversionOverlay(
            p.Remaining is { } left ? $"{p.Message} About {left:h\\:mm\\:ss} left." : p.Message,
            p.DurationSeconds > 0 ? p.Percent : null));
        string message;
        try
        {
            // ConvertAsync returns the path of the new file, and only its file name is shown in
            // the final message.
            var output = await _vm.VideoConversionService.ConvertAsync(video, _vm.Config.VideoConversionEncoder, progress, cancellation.Token);
            window.ShowConversionOverlay("Library is loading...");
            // As with the Rescan button, Pro makes a backup before the rescan when backups are on.
            if (_vm.IsProActivated && _vm.Config.BackupEnabled && _vm.Config.BackupBeforeRescan)
                _vm.BackupManager.CreateBackup(_vm.Config, "backup");
            // The rescan runs first so that RefreshSearch sees the converted file in the library.
            await _vm.ScanAsync();
            RefreshSearch(false);
            message = "The video was converted and saved as " + System.IO.Path.GetFileName(output) + ".";
        }
        catch (OperationCanceledException)
        {
            // Cancelling the token through the overlay's Cancel button ends up here as an
            // OperationCanceledException.
            message = "The conversion was cancelled.";
        }
        catch (Exception ex)
        {
            message = "MelmeDor could not convert this video. " + ex.Message;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the handler never outlives this call
            // and the overlay is hidden before the message box appears.
            window.ConversionCancelRequested -= cancel;
            window.HideConversionOverlay();
        }
        ShowVideoMessage(message, "Convert to MP4");
    }

    /// <summary>
    /// Plays the current video in its own window with a private LibVLC instance and player,
    /// separate from the page's embedded _vlcPlayer. Nothing is shared, and the window's Closed
    /// handler disposes all of it.
    /// </summary>
    private void PlayCurrentVideoInExternalVlc()
    {
        if (_currentVideo is null) return;
        try
        {
            // Core.Initialize loads LibVLC's native libraries and must run before any LibVLC
            // object is constructed.
            LibVLCSharp.Shared.Core.Initialize();
            var libVlc = new LibVLCSharp.Shared.LibVLC();
            // Maps the 0–1 volume slider to VLC's 0–100 scale; 0.35 becomes 35, and anything above
            // 1 is clamped to 100.
            var player = new LibVlcPlayer(libVlc) { Volume = (int)Math.Round(Math.Clamp(Volume.Value, 0.0, 1.0) * 100) };
            var view = new LibVLCSharp.WPF.VideoView { MediaPlayer = player };
            var window = new System.Windows.Window
            {
                Title = "VLC Player - " + _currentVideo.DisplayTitle,
                Width = 1100,
                Height = 720,
                Background = System.Windows.Media.Brushes.Black,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                Content = view
            };
            // The path is captured now, so the Loaded handler plays this file even if the page
            // selects another one before the window loads.
            var path = _currentVideo.FilePath;
            // Playback waits for Loaded so that the VideoView is in the visual tree before the
            // player starts drawing into it.
            window.Loaded += (_, _) =>
            {
                using var media = new LibVLCSharp.Shared.Media(libVlc, new Uri(path));
                player.Play(media);
            };
            // Teardown order is to stop the player, detach it from the view, dispose the player
            // and only then dispose the LibVLC instance it was created from.
            window.Closed += (_, _) =>
            {
                // Errors from Stop are ignored so that disposal still runs.
                try { player.Stop(); } catch { }
                view.MediaPlayer = null;
                player.Dispose();
                libVlc.Dispose();
            };
            // Show rather than ShowDialog keeps the page usable while the VLC window is open.
            window.Show();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("External VLC playback failed: " + (_currentVideo?.FilePath ?? ""), ex);
            ShowVideoMessage("MelmeDor could not open this video in the external VLC player.", "MelmeDor");
        }
    }

    /// <summary>
    /// MediaOpened of the WPF backup MediaElement turns the page controls into their playing state.
    /// </summary>
    private void FallbackVideo_MediaOpened(object sender, RoutedEventArgs e)
    {
        // Once its media opens, the backup player is marked active and playing.
        _usingFallbackPlayer = true;
        _isPlaying = true;
        PlayButton.Content = "Pause";
        VideoFullscreenButton.IsEnabled = true;
        VideoStatusText.Text = "Playing";
        UpdatePlayerInfoText();
        UpdateTime();
    }

    private void FallbackVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        _isPlaying = false;
        PlayButton.Content = "Play";
        VideoStatusText.Text = "Finished";
        UpdatePlayerInfoText();
        // Only the ended path hands audio back through RestoreMusic. The failed path below does
        // not.
        RestoreMusic();
        UpdateTime();
    }

    private void FallbackVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // The exception carried by the event is logged with the file path before the user sees the
        // message.
        _vm.Logger.Log("Fallback video playback failed: " + _currentVideo?.FilePath, e.ErrorException);
        _isPlaying = false;
        PlayButton.Content = "Play";
        VideoStatusText.Text = "Failed";
        UpdatePlayerInfoText();
        ShowVideoMessage("MelmeDor could not play this video. The codec may be missing or the file may be damaged.", "Video playback problem");
    }

    /// <summary>
    /// The flags decide what happens when VLC is unavailable or throws. fallBackToWindows is
    /// checked first, so it wins if both are true. A call of TryVlcPlayer(false, true) moves on to
    /// the backup player, and (false, false) only shows a message.
    /// </summary>
    private void TryVlcPlayer(bool fallBackToWindows, bool fallBackToBackup = false)
    {
        if (_currentVideo is null)
        {
            return;
        }

        // ConfigureVlcPlayer is expected to set _vlcPlayer and _libVlc, and either one still being
        // null is treated as VLC being unavailable.
        ConfigureVlcPlayer();
        if (_vlcPlayer is null || _libVlc is null)
        {
            if (fallBackToWindows)
            {
                _vm.Logger.Log("VLC player is not available. Trying Windows Media Player. File: " + _currentVideo.FilePath, null);
                TryWindowsMediaPlayer();
                return;
            }
            if (fallBackToBackup)
            {
                _vm.Logger.Log("VLC player is not available. Trying WPF backup player. File: " + _currentVideo.FilePath, null);
                TryFallbackPlayer();
                return;
            }
            ShowVideoMessage("The VLC player is not available.", "MelmeDor");
            return;
        }

        try
        {
            // Every other backend is stopped and its surface hidden, and the backup source is
            // cleared, so only the VLC view is showing.
            StopModernPlayer();
            StopMpvPlayer();
            _player.Stop();
            FallbackVideo.Stop();
            FallbackVideo.Source = null;
            DetachWindowsPlayerHost();
            PlayerHost.Visibility = Visibility.Collapsed;
            ModernVideoView.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Collapsed;
            AttachVlcVideoView();
            VlcVideoView.Visibility = Visibility.Visible;
            // Exactly one _using flag ends up true, and the other handlers on the page read these
            // flags.
            _usingMpvPlayer = false;
            _usingModernPlayer = false;
            _usingFallbackPlayer = false;
            _usingVlcPlayer = true;
            // The opening counter and codec-alert flag are reset for the newly opened video.
            _openingTicks = 0;
            _codecAlertShown = false;
            VlcFallbackButton.Visibility = Visibility.Collapsed;
            // Uses the same slider-to-percent mapping as the external VLC window.
            _vlcPlayer.Volume = (int)Math.Round(Math.Clamp(Volume.Value, 0.0, 1.0) * 100);
            // The Media object is disposed when the try block ends.
            using var media = new LibVLCSharp.Shared.Media(_libVlc, new Uri(_currentVideo.FilePath));
            _vlcPlayer.Play(media);
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoFullscreenButton.IsEnabled = true;
            VideoStatusText.Text = "Playing";
            UpdatePlayerInfoText();
            // The page timer is started once playback has been requested.
            _timer.Start();
        }
        catch (Exception ex)
        {
            // The exception path follows the same fallback order as the unavailable path above.
            _vm.Logger.Log("VLC player could not open video: " + _currentVideo?.FilePath, ex);
            if (fallBackToWindows)
            {
                TryWindowsMediaPlayer();
            }
            else if (fallBackToBackup)
            {
                TryFallbackPlayer();
            }
            else
            {
                ShowVideoMessage("MelmeDor could not open this video with the VLC player.", "MelmeDor");
            }
        }
    }

    private void StopVlc()
    {
        // A failure to stop is logged and swallowed, so callers can always go on.
        try { _vlcPlayer?.Stop(); }
        catch (Exception ex) { _vm.Logger.Log("VLC player could not be stopped cleanly.", ex); }
    }

    private void ShowVlcVideoFullscreen()
    {
        if (_vlcPlayer is null) return;
        // LibVLC's own fullscreen flag does nothing for a view embedded in the page, so the view
        // itself moves into a borderless maximized window, as the MPV panel does, and back.
        var index = VideoSurfaceLayer.Children.IndexOf(VlcVideoView);
        try
        {
            // A WPF element can have only one parent, so the view is removed from the layer before
            // becoming the window's content.
            VideoSurfaceLayer.Children.Remove(VlcVideoView);
            var window = new Window
            {
                Background = System.Windows.Media.Brushes.Black,
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Topmost = true,
                Content = VlcVideoView
            };
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) window.Close();
            };
            window.MouseDoubleClick += (_, _) => window.Close();
            window.Closed += (_, _) =>
            {
                // Clearing Content releases the view from the fullscreen window, which Insert
                // needs before it can take the view back.
                window.Content = null;
                VideoSurfaceLayer.Children.Insert(index, VlcVideoView);
            };
            // ShowDialog blocks, so this method returns only after the Closed handler has restored
            // the view.
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("VLC fullscreen failed.", ex);
            // The view is re-inserted only if it was removed and no window took it, which avoids
            // inserting it twice.
            if (VlcVideoView.Parent is null) VideoSurfaceLayer.Children.Insert(index, VlcVideoView);
            ShowVideoMessage("Video fullscreen could not be started for this file.", "MelmeDor");
        }
    }

    private void ShowMpvVideoFullscreen()
    {
        // Does nothing unless mpv is the active backend and its process is still running.
        if (!_usingMpvPlayer || _mpvProcess is null || _mpvProcess.HasExited) return;
        try
        {
            // The WinForms panel is detached from the page host before a new WindowsFormsHost
            // takes it as its child.
            PlayerHost.Child = null;
            PlayerHost.Visibility = Visibility.Collapsed;
            var fullHost = new System.Windows.Forms.Integration.WindowsFormsHost { Child = _mpvPanel };
            var window = new Window
            {
                Background = System.Windows.Media.Brushes.Black,
                WindowStyle = WindowStyle.None,
                WindowState = WindowState.Maximized,
                Topmost = true,
                Content = fullHost
            };
            window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) window.Close();
            };
            window.MouseDoubleClick += (_, _) => window.Close();
            window.Closed += (_, _) =>
            {
                // Frees the panel from the fullscreen host before AttachMpvPlayerHost is called,
                // and then refreshes the status text from _isPlaying.
                fullHost.Child = null;
                AttachMpvPlayerHost();
                PlayerHost.Visibility = Visibility.Visible;
                VideoStatusText.Text = _isPlaying ? "Playing" : "Paused";
                UpdatePlayerInfoText();
            };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("MPV fullscreen failed.", ex);
            AttachMpvPlayerHost();
            PlayerHost.Visibility = Visibility.Visible;
            ShowVideoMessage("Video fullscreen could not be started for this file.", "MelmeDor");
        }
    }


    /// <summary>
    /// A second WebView2 in a fullscreen window plays the file from the inline position while the
    /// inline player stays paused. Show is used rather than ShowDialog, so this async void method
    /// returns after setup, and the Closed handler writes the last reported position back.
    /// </summary>
    private async void ShowModernVideoFullscreen()
    {
        if (_currentVideo is null) return;
        // Position and playing state are saved before PauseActiveVideo changes them.
        var startPosition = _modernPosition;
        var wasPlaying = _isPlaying;
        PauseActiveVideo();
        _isPlaying = false;
        PlayButton.Content = "Play";

        // Updated by web messages. If none arrive, closing returns the inline player to where
        // fullscreen began.
        var fullPosition = startPosition;
        var fullView = new WebView2();
        var window = new Window
        {
            Background = System.Windows.Media.Brushes.Black,
            WindowStyle = WindowStyle.None,
            WindowState = WindowState.Maximized,
            Topmost = true,
            Content = fullView
        };

        try
        {
            // WebView2 starts only once it has a window handle, which the window gets when shown.
            window.Show();
            await fullView.EnsureCoreWebView2Async();
            fullView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            fullView.WebMessageReceived += (_, e) =>
            {
                try
                {
                    // Expects a JSON object with a numeric "position". Other messages are ignored,
                    // NaN is skipped, and unreadable ones are logged, not thrown.
                    using var json = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
                    if (json.RootElement.TryGetProperty("position", out var value) &&
                        value.TryGetDouble(out var position) &&
                        !double.IsNaN(position))
                    {
                        fullPosition = position;
                    }
                }
                catch (Exception ex)
                {
                    _vm.Logger.Log("Modern fullscreen player message could not be read.", ex);
                }
            };
            fullView.NavigateToString(BuildModernVideoHtml(_currentVideo.FilePath, true, startPosition, Volume.Value, true));
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Modern fullscreen player could not be initialized.", ex);
            window.Close();
            ShowVideoMessage("Video fullscreen could not be started for this file.", "MelmeDor");
            // If the fullscreen view could not start, its window is closed and the inline player
            // is restored to its state from before the overlay.
            RestoreVideoAfterOverlay(wasPlaying);
            return;
        }

        // Close handlers are attached only after the view has started, because a failed start has
        // already closed the window and returned.
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) window.Close();
        };
        window.MouseDoubleClick += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            // The last reported position is applied to the inline player, and playback resumes
            // only if it was playing before, so a paused video stays paused.
            _modernPosition = fullPosition;
            SetVideoPositionSeconds(fullPosition);
            if (wasPlaying)
            {
                PlayActiveVideo();
                _isPlaying = true;
                PlayButton.Content = "Pause";
                VideoStatusText.Text = "Playing";
                UpdatePlayerInfoText();
            }
        };
    }

    /// <summary>
    /// Plays a second MediaElement on the same file in a modal window. Manual Loaded and Unloaded
    /// behavior lets code alone set its Position and start and stop it.
    /// </summary>
    private void ShowFallbackVideoFullscreen()
    {
        if (_currentVideo is null) return;
        var startPosition = FallbackVideo.Position;
        var wasPlaying = _isPlaying;
        FallbackVideo.Pause();
        _isPlaying = false;
        PlayButton.Content = "Play";
        var fullVideo = new MediaElement
        {
            Source = new Uri(_currentVideo.FilePath),
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch = System.Windows.Media.Stretch.Uniform,
            Volume = Volume.Value
        };
        var window = new Window
        {
            Background = System.Windows.Media.Brushes.Black,
            WindowStyle = WindowStyle.None,
            WindowState = WindowState.Maximized,
            Topmost = true,
            Content = fullVideo
        };
        // Position can only be set once the element is loaded, so the seek and Play both wait for
        // Loaded.
        fullVideo.Loaded += (_, _) =>
        {
            fullVideo.Position = startPosition;
            fullVideo.Play();
        };
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) window.Close();
        };
        window.MouseDoubleClick += (_, _) => window.Close();
        window.Closed += (_, _) =>
        {
            // Copies the fullscreen position back, so the page player continues where fullscreen
            // stopped, then closes the fullscreen copy so it stops playing.
            FallbackVideo.Position = fullVideo.Position;
            fullVideo.Close();
            if (wasPlaying)
            {
                FallbackVideo.Play();
                _isPlaying = true;
                PlayButton.Content = "Pause";
            }
        };
        // Blocks until Escape, a double click or some other close ends fullscreen.
        window.ShowDialog();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // The page index never goes below 0, but the list is re-rendered even when it is already
        // on the first page.
        if (_page > 0)
        {
            _page--;
        }

        await RenderWithWaitAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        // No upper bound is checked here, before rendering.
        _page++;
        await RenderWithWaitAsync();
    }

    private async Task RenderWithWaitAsync()
    {
        // The busy overlay is used only above 100 filtered videos, so 100 show none and 101 show
        // it. The empty InvokeAsync at Render priority yields once so the overlay is drawn before
        // the synchronous Render blocks the thread.
        var count = FilteredVideos().Count;
        var showWait = count > 100;
        if (showWait)
        {
            BusyOverlay.Visibility = Visibility.Visible;
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }

        try
        {
            ResetVideoScrollNow();
            Render();
            await ScrollVideosToTopAsync();
        }
        finally
        {
            // Hidden in finally, so an exception from Render cannot leave the overlay stuck on
            // screen.
            if (showWait)
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// The reset is queued again at Loaded, Render and ContextIdle priority, so it runs after the
    /// layout work that a new page queues at each of those stages.
    /// </summary>
    private async Task ScrollVideosToTopAsync()
    {
        await Dispatcher.InvokeAsync(ResetVideoScrollNow, System.Windows.Threading.DispatcherPriority.Loaded);
        await Dispatcher.InvokeAsync(ResetVideoScrollNow, System.Windows.Threading.DispatcherPriority.Render);
        await Dispatcher.InvokeAsync(ResetVideoScrollNow, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Calls every ScrollViewer reset, then brings the first item's container into view. If that
    /// container is not generated yet, or the list is empty, it brings the top-left 1×1 area into
    /// view instead.
    /// </summary>
    private void ResetVideoScrollNow()
    {
        VideoScroller.ScrollToHome();
        VideoScroller.ScrollToTop();
        VideoScroller.ScrollToVerticalOffset(0);

        if (VideoItems.Items.Count > 0)
        {
            if (VideoItems.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement firstItem)
            {
                firstItem.BringIntoView();
            }
            else
            {
                VideoItems.BringIntoView(new Rect(0, 0, 1, 1));
            }
        }
        else
        {
            VideoItems.BringIntoView(new Rect(0, 0, 1, 1));
        }

        // Forces a layout pass now, so the new offset takes effect before the caller continues.
        VideoItems.UpdateLayout();
        VideoScroller.UpdateLayout();
    }

    private bool HasKnownVideoCategory(string category)
    {
        // Names are compared after normalizing both sides and ignoring case, and a blank name is
        // never known.
        category = NormalizeCategory(category);
        return !string.IsNullOrWhiteSpace(category) && _vm.Config.VideoCategories.Any(c => string.Equals(NormalizeCategory(c), category, StringComparison.OrdinalIgnoreCase));
    }

    private string GetSelectedVideoCategory()
    {
        // Uses the selected item, and falls back to the combo box's typed text when nothing is
        // selected; null becomes "" before normalizing.
        string category = VideoCategoryBox.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(category)) category = VideoCategoryBox.Text;
        return NormalizeCategorySelection(category ?? "");
    }

    private List<string> GetVideoSubCategories(string category)
    {
        if (string.IsNullOrWhiteSpace(category)) return new List<string>();
        // The key lookup ignores case. A missing key gives a default pair with a null Value, which
        // becomes an empty list. [" action", "ACTION", "drama"] returns ["Action", "Drama"].
        return (_vm.Config.VideoSubCategories.FirstOrDefault(p => string.Equals(p.Key, category, StringComparison.OrdinalIgnoreCase)).Value ?? new List<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(NormalizeCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();
    }

    private string GetValidVideoSubCategoryFor(string category, string subCategory)
    {
        // Returns "" for a blank value, for NoCategory, or for a value not listed under the
        // category. Otherwise it returns the normalized value.
        var value = NormalizeCategory(subCategory);
        if (string.IsNullOrWhiteSpace(value)) return "";
        if (value.Equals(NoCategory, StringComparison.OrdinalIgnoreCase)) return "";
        return GetVideoSubCategories(category).Any(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase)) ? value : "";
    }

    private static string NormalizeCategory(string category)
    {
        // Expects a non-null string. "  sCI-fi " becomes "Sci-fi": trimmed, first character
        // upper-cased and the rest lower-cased, using the invariant culture.
        category = category.Trim();
        return category.Length == 0 ? "" : char.ToUpperInvariant(category[0]) + category[1..].ToLowerInvariant();
    }

    private static string NormalizeCategorySelection(string category)
    {
        category = NormalizeCategory(category);
        // Treats a selection of NoCategory as no category, which is stored as "".
        return category.Equals(NoCategory, StringComparison.OrdinalIgnoreCase) ? "" : category;
    }

    private static string DisplayCategory(string category)
    {
        // Does the reverse for display, showing a blank category as NoCategory.
        return string.IsNullOrWhiteSpace(category) ? NoCategory : category;
    }
}
