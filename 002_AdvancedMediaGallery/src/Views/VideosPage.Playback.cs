/*
 * Plays the selected video, either locally through a chain of player backends or by sending it to
 * an active cast session, and handles the player controls. PlayVideoAsync first calls
 * StopPlayback(false) to reset every backend flag and surface, then sets up the player and starts
 * with TryMpvPlayer; if setup throws, it falls back to TryModernPlayer. The shared flags
 * _isPlaying, _castingVideo and _castVideoPaused decide whether Play, Stop and Cast act on the
 * local player or on the cast device. Music is lowered or paused while a video plays and restored
 * when playback stops. The file also builds the tile placeholder and hover effects, and keeps the
 * page number across searches.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// Builds a fixed 220 by 135 tile for a video without a thumbnail. Its colours come from theme
    /// resources, with built-in fallback colours.
    /// </summary>
    private static Grid CreateVideoPlaceholder()
    {
        var icon = new Viewbox
        {
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 0, 8),
            Child = new Grid
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new System.Windows.Shapes.Path
                    {
                        // The icon path is drawn in a 24 by 24 box that the Viewbox scales to 44
                        // by 44.
                        Data = Geometry.Parse("M4,6 L15,6 C16.1046,6 17,6.89543 17,8 L17,16 C17,17.1046 16.1046,18 15,18 L4,18 C2.89543,18 2,17.1046 2,16 L2,8 C2,6.89543 2.89543,6 4,6 Z M17,10 L22,7 L22,17 L17,14 Z"),
                        Fill = ThemeResourceHelper.Brush("MutedBrush", Color.FromRgb(158, 167, 179))
                    }
                }
            }
        };

        return new Grid
        {
            Width = 220,
            Height = 135,
            Background = new LinearGradientBrush(ThemeResourceHelper.Color("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)), ThemeResourceHelper.Color("ContentGlassBrush", Color.FromArgb(51, 20, 23, 32)), 90),
            Clip = new RectangleGeometry(new Rect(0, 0, 220, 135), 7, 7),
            Children =
            {
                new StackPanel
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Children =
                    {
                        icon,
                        new TextBlock
                        {
                            Text = "Thumbnail not available",
                            Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White),
                            FontWeight = FontWeights.SemiBold,
                            TextAlignment = TextAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = "Video",
                            Foreground = ThemeResourceHelper.Brush("MutedBrush", Color.FromRgb(158, 167, 179)),
                            FontSize = 11,
                            TextAlignment = TextAlignment.Center,
                            Margin = new Thickness(0, 3, 0, 0)
                        }
                    }
                }
            }
        };
    }

    private async Task PlayVideoAsync(MediaItem video)
    {
        try
        {
            // The file is checked first, so neither the local path nor the cast path starts on a
            // missing file.
            if (!File.Exists(video.FilePath))
            {
                ShowVideoMessage("That video file could not be found.", "MelmeDor");
                return;
            }

            // While a cast session has a device, choosing a video sends it to that device and
            // leaves the local player untouched.
            if (_vm.CastService.IsCasting && _vm.CastService.CurrentDevice is not null)
            {
                await SwitchActiveCastVideoAsync(video);
                return;
            }

            // StopPlayback(false) clears the previous video's state and calls RestoreMusic, but
            // keeps the player shown. AdjustMusicForVideo then takes a fresh reading of the music
            // state for the new video.
            StopPlayback(false);
            _currentVideo = video;
            LoadVideoMetadataEditor(video);
            UpdateVideoDetailsStrip(video);
            VideoStatusText.Text = "Loading...";
            UpdatePlayerInfoText();
            ShowPlayer();
            AdjustMusicForVideo();
            AttachWindowsPlayerHost();
            PlayerHost.Visibility = Visibility.Visible;
            ModernVideoView.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Collapsed;
            VlcVideoView.Visibility = Visibility.Collapsed;
            // All backend flags start false, so the backend that TryMpvPlayer or its fallbacks
            // start is the one that sets its own flag.
            _usingMpvPlayer = false;
            _usingModernPlayer = false;
            _usingFallbackPlayer = false;
            _usingVlcPlayer = false;
            _videoSurfaceRemovedForLayout = false;
            _codecAlertShown = false;
            _openingTicks = 0;
            VlcFallbackButton.Visibility = Visibility.Collapsed;
            PlayButton.IsEnabled = true;
            StopButton.IsEnabled = true;
            Seek.IsEnabled = true;
            VideoFullscreenButton.IsEnabled = true;
            OptionsButton.IsEnabled = true;
            CastButton.IsEnabled = true;
            TryMpvPlayer();
        }
        catch (Exception ex)
        {
            // Any setup failure is logged, and playback is tried again through TryModernPlayer.
            _vm.Logger.Log($"Video could not be started: {video.FilePath}", ex);
            VideoStatusText.Text = "Failed";
            UpdatePlayerInfoText();
            TryModernPlayer();
        }
    }

    private async Task SwitchActiveCastVideoAsync(MediaItem video)
    {
        // The guard stops repeated clicks from starting a second switch while one is still
        // awaiting the device.
        if (_switchingCastVideo || _vm.CastService.CurrentDevice is null)
            return;

        // The device is captured once, so the target and the names shown stay the same across the
        // awaits below.
        var device = _vm.CastService.CurrentDevice;
        _switchingCastVideo = true;
        CastButton.IsEnabled = false;
        OptionsButton.IsEnabled = false;
        CloseCastPanel();
        // If the options panel refuses to close, the switch is abandoned and the buttons and guard
        // are restored.
        if (_optionsOpen && !CloseOptions(true, true))
        {
            CastButton.IsEnabled = true;
            OptionsButton.IsEnabled = true;
            _switchingCastVideo = false;
            return;
        }

        try
        {
            ShowCastLoadingOverlay($"Loading casting video on {DisplayCastDeviceName(device)}...");
            await RunFrozenVideoCastStepAsync($"Loading {video.DisplayTitle} on {DisplayCastDeviceName(device)}...", async () =>
            {
                await CastVideoWithRetryAsync(device, video);
                return true;
            });

            // Local state changes only after the cast load has completed. If the load throws, the
            // previous current video and surface stay as they were.
            _castPromptWasPlaying = false;
            _currentVideo = video;
            PrepareVideoSurfaceForCasting(video);
            LoadVideoMetadataEditor(video);
            UpdateVideoDetailsStrip(video);
            ShowCastingSurface();
            VideoDetailsStrip.Visibility = Visibility.Visible;
            VideoStatusText.Text = "Casting";
            UpdatePlayerInfoText();
            ShowVideoCastInfo($"Casting to {DisplayCastDeviceName(device)}");
            CastButton.Content = $"Stop Cast ({DisplayCastDeviceName(device)})";
            SetButtonActive(CastButton, true);
        }
        catch (Exception ex)
        {
            ShowVideoCastInfo("MelmeDor could not send this video to the cast device.");
            _vm.Logger.Log($"Active cast video switch failed for {video.FilePath}", ex);
        }
        finally
        {
            // Always runs, so the loading overlay is hidden and the re-entry guard is cleared even
            // on failure. Options stays enabled only while a video is current.
            HideCastLoadingOverlay();
            CastButton.IsEnabled = true;
            OptionsButton.IsEnabled = _currentVideo is not null;
            _switchingCastVideo = false;
        }
    }

    private void AdjustMusicForVideo()
    {
        // Records whether music was playing. If it was not, nothing is changed and
        // _musicAdjustedForVideo is left as it is.
        _musicWasPlaying = _vm.MusicPlayer.IsPlaying;
        if (_musicWasPlaying && _vm.Config.VideoMusicBehavior == VideoMusicBehavior.PauseMusic)
        {
            _vm.MusicPlayer.Pause();
            _musicAdjustedForVideo = true;
        }
        else if (_musicWasPlaying && _vm.Config.VideoMusicBehavior == VideoMusicBehavior.LowerMusicVolume)
        {
            _vm.MusicPlayer.LowerForVideo();
            _musicAdjustedForVideo = true;
        }
    }

    private void RestoreMusic()
    {
        // Music is touched only if AdjustMusicForVideo changed it.
        if (!_musicAdjustedForVideo)
            return;

        // Lowered music is brought back without resuming it; paused music resumes only if it was
        // playing before the video.
        if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.LowerMusicVolume)
            _vm.MusicPlayer.RestoreAfterVideo(false);

        if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.PauseMusic)
            _vm.MusicPlayer.RestoreAfterVideo(_musicWasPlaying);

        _musicAdjustedForVideo = false;
    }

    private void StopPlayback(bool hidePlayer = true)
    {
        // The timer is stopped before the backends are torn down, so no further timer ticks run
        // during the teardown.
        _timer.Stop();
        StopMpvPlayer();
        StopVlc();
        // All teardown calls share one try block, so a throw skips the remaining calls in it. The
        // state reset below still runs.
        try { _player.Stop(); _player.Open(""); FallbackVideo.Stop(); FallbackVideo.Source = null; StopModernPlayer(); }
        catch (Exception ex) { _vm.Logger.Log("Video playback could not be stopped cleanly.", ex); }
        _currentVideo = null;
        _isPlaying = false;
        _usingMpvPlayer = false;
        _usingModernPlayer = false;
        _usingFallbackPlayer = false;
        _usingVlcPlayer = false;
        _modernPlayerFailed = false;
        _modernDuration = 0;
        _modernPosition = 0;
        _castingVideo = false;
        _castVideoPaused = false;
        _videoSurfaceRemovedForLayout = false;
        _codecAlertShown = false;
        _openingTicks = 0;
        CollapseAllVideoSurfaces();
        DetachWindowsPlayerHost();
        CastingSurface.Visibility = Visibility.Collapsed;
        PlayButton.Content = "Play";
        PlayButton.IsEnabled = false;
        StopButton.IsEnabled = false;
        Seek.IsEnabled = false;
        VideoFullscreenButton.IsEnabled = false;
        OptionsButton.IsEnabled = false;
        CastButton.IsEnabled = false;
        VlcFallbackButton.Visibility = Visibility.Collapsed;
        HideDeleteConfirmationInOptions();
        _pendingDeleteVideo = null;
        // _seekLock makes Seek_ValueChanged ignore this programmatic reset of the slider.
        _seekLock = true;
        Seek.Value = 0;
        VideoProgress.Value = 0;
        _seekLock = false;
        TimeText.Text = "00:00/00:00";
        VideoStatusText.Text = "Idle";
        UpdatePlayerInfoText();
        HideVideoCastInfo();
        HideCastLoadingOverlay();
        CloseCastPanel();
        VideoDetailsStrip.Visibility = Visibility.Collapsed;
        CloseOptions(false, false);
        // Callers that start another video at once pass false, so the player does not flicker
        // closed.
        if (hidePlayer)
            HidePlayer();
        // Music is restored last, after every video backend has been stopped.
        RestoreMusic();
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo is null)
            return;

        // During a cast, Play toggles playback on the remote device instead of the local player.
        if (_castingVideo && _vm.CastService.IsCasting)
        {
            await ToggleVideoCastPlaybackAsync();
            return;
        }

        if (_isPlaying)
        {
            PauseActiveVideo();
            _isPlaying = false;
            PlayButton.Content = "Play";
            VideoStatusText.Text = "Paused";
            UpdatePlayerInfoText();
        }
        else
        {
            PlayActiveVideo();
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoStatusText.Text = "Playing";
            UpdatePlayerInfoText();
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_castingVideo && _vm.CastService.IsCasting)
        {
            // The cast is paused before the local player closes. A pause failure is only logged,
            // and the player still closes.
            try
            {
                await _vm.CastService.PauseCurrentAsync();
                _castVideoPaused = true;
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Video cast could not be paused before closing the player.", ex);
            }
        }

        StopPlayback();
    }

    private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only a user drag moves the progress bar and time; programmatic changes made under the
        // lock are ignored.
        if (_seekLock || !_seekDragging)
            return;

        VideoProgress.Value = Seek.Value;
        UpdateDragPreviewTime();
    }

    private void Seek_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With no known duration, no drag starts and the event is left unhandled.
        if (GetVideoDurationSeconds() <= 0)
            return;

        _seekDragging = true;
        // Playback pauses during the drag and resumes on release only if it was playing when the
        // drag began.
        _resumeAfterSeekDrag = _isPlaying;
        if (_isPlaying)
        {
            PauseActiveVideo();
            _isPlaying = false;
            PlayButton.Content = "Play";
        }

        SetVideoSeekPreviewToMouse(e);
        // Capturing the mouse keeps move and release events arriving even when the pointer leaves
        // the slider.
        Seek.CaptureMouse();
        e.Handled = true;
    }

    private void Seek_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_seekDragging || e.LeftButton != MouseButtonState.Pressed)
            return;

        SetVideoSeekPreviewToMouse(e);
        e.Handled = true;
    }

    private void Seek_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_seekDragging)
            return;

        // The final position is taken from the release point before the seek is applied.
        SetVideoSeekPreviewToMouse(e);
        ApplyFinalVideoSeek();
        Seek.ReleaseMouseCapture();
        _seekDragging = false;
        e.Handled = true;
    }

    private void SetVideoSeekPreviewToMouse(MouseEventArgs e)
    {
        if (GetVideoDurationSeconds() <= 0)
            return;

        // The pointer's x is turned into a fraction of the slider width and clamped to 0..1. For
        // example, x = 150 on a 300-wide slider gives 0.5; negative x gives 0. The width is at
        // least 1, so an unmeasured slider cannot cause a division by zero.
        var position = e.GetPosition(Seek).X;
        var width = Math.Max(1, Seek.ActualWidth);
        Seek.Value = Math.Clamp(position / width, 0, 1);
        VideoProgress.Value = Seek.Value;
        UpdateDragPreviewTime();
    }

    private void UpdateDragPreviewTime()
    {
        var duration = GetVideoDurationSeconds();
        if (duration <= 0)
            return;

        // For example, a 120-second video with Seek.Value 0.25 shows 30 seconds out of 120.
        var target = TimeSpan.FromSeconds(duration * Seek.Value);
        TimeText.Text = $"{FormatPlaybackTime(target)}/{FormatPlaybackTime(TimeSpan.FromSeconds(duration))}";
    }

    private void ApplyFinalVideoSeek()
    {
        var duration = GetVideoDurationSeconds();
        if (duration <= 0)
            return;

        // The slider fraction is turned into seconds in the same way as the preview, so the seek
        // lands on the time that was shown.
        SetVideoPositionSeconds(duration * Seek.Value);

        if (_resumeAfterSeekDrag)
        {
            PlayActiveVideo();
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoStatusText.Text = "Playing";
            UpdatePlayerInfoText();
        }

        _resumeAfterSeekDrag = false;
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        try
        {
            // The volume is sent to every backend object that exists, not only the active one, so
            // a backend switch keeps the level. VLC and the mpv command take 0..100, so 0.42
            // becomes 42.
            _player.SetVolume(e.NewValue);
            SetModernVideoVolume(e.NewValue);
            if (FallbackVideo is not null)
                FallbackVideo.Volume = e.NewValue;
            if (_vlcPlayer is not null)
                _vlcPlayer.Volume = (int)Math.Round(Math.Clamp(e.NewValue, 0, 1) * 100);
            if (_usingMpvPlayer)
                _ = SendMpvCommandAsync("set_property", "volume", (int)Math.Round(Math.Clamp(e.NewValue, 0, 1) * 100));
        }
        catch (Exception ex)
        {
            _vm?.Logger.Log("Video volume could not be updated.", ex);
        }

        // Only a non-zero level is remembered, so unmuting never restores silence.
        if (e.NewValue > 0)
            _volumeBeforeMute = e.NewValue;
        if (MuteButton is not null)
            MuteButton.Content = e.NewValue <= 0 ? "Unmute" : "Mute";
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        if (Volume.Value > 0)
        {
            _volumeBeforeMute = Volume.Value;
            Volume.Value = 0;
        }
        else
        {
            // If no earlier level was remembered, unmuting sets the volume to 0.9.
            Volume.Value = _volumeBeforeMute <= 0 ? 0.9 : _volumeBeforeMute;
        }
    }

    private void Size_Click(object sender, RoutedEventArgs e)
    {
        _largePlayer = !_largePlayer;
        // The player is resized to 560 when large and to 360 otherwise.
        ResizePlayerWithoutAnimation(_largePlayer ? 560 : 360);
        SizeButton.Content = _largePlayer ? "Normal" : "Large";
        SetButtonActive(SizeButton, _largePlayer);
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo is null)
            return;

        if (_optionsOpen)
            CloseOptions(true, true);
        else
            OpenOptions();
    }

    private void CloseOptions_Click(object sender, RoutedEventArgs e) => CloseOptions(true, true);
    private void VlcFallback_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo is null)
            return;
        PlayCurrentVideoInExternalVlc();
    }

    private async void Cast_Click(object sender, RoutedEventArgs e)
    {
        if (_currentVideo is null)
            return;

        // While the panel is open and not busy discovering devices, Cast works as a cancel button.
        if (_castPanelOpen && !_castPanelBusy)
        {
            CancelCastPanel_Click(sender, e);
            return;
        }

        // Demo mode blocks only starting a cast; a running cast can still be stopped.
        if (_vm.IsDemoMode && !_vm.CastService.IsCasting)
        {
            OverlayDialog.Show(this, "Please purchase MelmeDor Pro to unlock all features. Visit https://www.product-store.example to purchase.", "MelmeDor");
            return;
        }

        if (_vm.CastService.IsCasting)
        {
            // After the cast stops, the same video is started again locally. If the stop fails,
            // the cast state is kept.
            var videoToRestore = _currentVideo;
            if (await StopVideoCastWithoutOverlayAsync())
            {
                _castingVideo = false;
                CastingSurface.Visibility = Visibility.Collapsed;
                HideVideoCastInfo();
                CloseCastPanel();
                CastButton.Content = "Cast";
                SetButtonActive(CastButton, false);

                if (videoToRestore is not null)
                    await PlayVideoAsync(videoToRestore);
            }
            return;
        }

        var video = _currentVideo;
        // Records whether the local video was playing when the cast prompt opened, then pauses it.
        _castPromptWasPlaying = _isPlaying;
        if (_isPlaying)
        {
            PauseActiveVideo();
            _isPlaying = false;
            PlayButton.Content = "Play";
            VideoStatusText.Text = "Paused";
            UpdatePlayerInfoText();
        }

        await OpenCastPanelAndDiscoverAsync(video);
    }

    private async Task<bool> StopVideoCastWithoutOverlayAsync()
    {
        try
        {
            await RunFrozenVideoCastStepAsync("Stopping cast...", async () =>
            {
                await _vm.CastService.StopCurrentAsync();
                return true;
            });
            return true;
        }
        catch (Exception ex)
        {
            ShowVideoCastInfo("MelmeDor could not stop casting from this device.");
            _vm.Logger.Log("Stop video casting failed.", ex);
            return false;
        }
    }

    private async Task ToggleVideoCastPlaybackAsync()
    {
        try
        {
            // The cast state and labels change only after the remote command succeeds, so a
            // failure leaves them as they were.
            if (_castVideoPaused)
            {
                await _vm.CastService.PlayCurrentAsync();
                _castVideoPaused = false;
                _isPlaying = true;
                PlayButton.Content = "Pause";
                VideoStatusText.Text = "Casting";
                ShowVideoCastInfo(_vm.CastService.CurrentDevice is null ? "Casting" : $"Casting to {DisplayCastDeviceName(_vm.CastService.CurrentDevice)}");
            }
            else
            {
                await _vm.CastService.PauseCurrentAsync();
                _castVideoPaused = true;
                _isPlaying = false;
                PlayButton.Content = "Play";
                VideoStatusText.Text = "Cast paused";
                ShowVideoCastInfo(_vm.CastService.CurrentDevice is null ? "Cast paused" : $"Cast paused on {DisplayCastDeviceName(_vm.CastService.CurrentDevice)}");
            }

            UpdatePlayerInfoText();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Video cast playback command failed.", ex);
            ShowVideoCastInfo("MelmeDor could not control playback on the cast device.");
        }
    }

    private async Task OpenCastPanelAndDiscoverAsync(MediaItem video)
    {
        // The video is stored for the device selection that follows.
        _pendingCastVideo = video;
        if (_optionsOpen)
            CloseOptions(false, false);
        OpenCastPanel();
        CastPanelStatusText.Text = "Looking for local cast devices...";
        CastPanelProgress.Visibility = Visibility.Visible;
        CastSelectedDeviceButton.IsEnabled = false;
        CancelCastPanelButton.IsEnabled = false;
        CastDeviceList.ItemsSource = null;
        ShowVideoCastInfo("Looking for local cast devices...");

        try
        {
            _castPanelBusy = true;
            // Yielding at Render priority lets the panel, status text and wait cursor appear
            // before discovery blocks for up to three seconds.
            Mouse.OverrideCursor = Cursors.Wait;
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

            _castDevices = await _vm.CastService.DiscoverAsync(TimeSpan.FromSeconds(3));
            CastDeviceList.ItemsSource = _castDevices;
            if (_castDevices.Count > 0)
                CastDeviceList.SelectedIndex = 0;

            if (_castDevices.Count == 0)
            {
                CastPanelStatusText.Text = "No Chromecast devices were found.";
                ShowVideoCastInfo("No Chromecast devices were found.");
                // Returning inside the try still runs the finally block, which enables Cast only
                // when devices were found.
                return;
            }

            CastPanelStatusText.Text = "Choose a device, then press Cast.";
            ShowVideoCastInfo("Choose a cast device.");
        }
        catch (Exception ex)
        {
            CastPanelStatusText.Text = "MelmeDor could not search for cast devices.";
            _vm.Logger.Log("Video cast device discovery failed.", ex);
        }
        finally
        {
            _castPanelBusy = false;
            Mouse.OverrideCursor = null;
            CastPanelProgress.Visibility = Visibility.Collapsed;
            CastSelectedDeviceButton.IsEnabled = _castDevices.Count > 0;
            CancelCastPanelButton.IsEnabled = true;
        }
    }

    private static Border CreateVideoShimmer()
    {
        // The band starts invisible and shifted 100 to the left. AnimateVideoHover sweeps it
        // across the tile.
        return new Border
        {
            Width = 78,
            Height = 170,
            Opacity = 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            RenderTransform = new TranslateTransform(-100, -18),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(80, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
                }
            }
        };
    }

    private static void AnimateVideoHover(Border tile, Border shimmer, bool entering)
    {
        if (tile.RenderTransform is ScaleTransform scale)
        {
            // Hovering scales the tile up by 3.5% over 150 ms; leaving scales it back to 1.
            var targetScale = entering ? 1.035 : 1.0;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(150)));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(targetScale, TimeSpan.FromMilliseconds(150)));
        }

        if (tile.Background is SolidColorBrush background)
        {
            background.BeginAnimation(
                SolidColorBrush.ColorProperty,
                new ColorAnimation(
                    entering ? ThemeResourceHelper.Color("ControlHoverBrush", Color.FromArgb(236, 38, 44, 55)) : ThemeResourceHelper.Color("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                    TimeSpan.FromMilliseconds(150)));
        }

        if (tile.Effect is DropShadowEffect effect)
        {
            effect.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(entering ? 0.45 : 0.24, TimeSpan.FromMilliseconds(150)));
            effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(entering ? 18 : 10, TimeSpan.FromMilliseconds(150)));
        }

        // Leaving only reverses the scale, colour and shadow; the shimmer plays on entering only.
        if (!entering)
            return;

        shimmer.Opacity = 0.38;
        if (shimmer.RenderTransform is TranslateTransform translate)
        {
            // X is reset to -100 on each hover, so the sweep always restarts. It moves to 260 over
            // 520 ms while the opacity fades from 0.38 to 0 over 620 ms, starting after 110 ms.
            translate.X = -100;
            translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(260, TimeSpan.FromMilliseconds(520)));
        }

        shimmer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(620))
        {
            BeginTime = TimeSpan.FromMilliseconds(110)
        });
    }

    public void CaptureSearchState()
    {
        // Remembers the page in use before a search, so ClearSearch can return to it.
        _preSearchPage = _page;
    }

    public void RefreshSearch(bool resetPage)
    {
        // A changed query starts at the first page; otherwise the current page is kept.
        if (resetPage)
            _page = 0;
        Render();
    }

    public void ClearSearch()
    {
        _page = _preSearchPage;
        Render();
    }
}
