/*
 * Casts a video to a chosen device from a slide-in side panel, and animates the embedded player
 * panel as it opens, closes, resizes and makes room for side panels. A cast runs from
 * CastSelectedDevice_Click through CastVideoWithRetryAsync, which tries three cast methods in
 * turn. Progress is reported through ShowVideoCastInfo, whose message feeds both the loading
 * overlay and the player info line. Layout changes share the _videoSurfaceRemovedForLayout flag:
 * RemoveVideoSurfaceForLayoutChange hides and detaches the video surfaces before a size or margin
 * change, and RestoreVideoSurfaceAfterLayoutChangeAsync brings them back after a render pass,
 * usually from an animation's Completed handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using AdvancedMediaGallery.Models;
using Button = System.Windows.Controls.Button;

namespace AdvancedMediaGallery.Views
{
    public partial class VideosPage : UserControl, ISearchRefreshable
    {
        /// <summary>
        /// Casts the video waiting in _pendingCastVideo to the selected device. On success it
        /// switches the page to the casting view and closes the panel. On failure it leaves the
        /// panel open with an error line, so another device can be tried.
        /// </summary>
        private async void CastSelectedDevice_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a cast is in progress, or when there is no video or no selected
            // device.
            if (_castPanelBusy || _pendingCastVideo == null || CastDeviceList.SelectedItem is not CastDevice device)
            {
                return;
            }

            // Set before the first await, because CancelCastPanel_Click and the double-click
            // handler check it and must not act mid-cast.
            _castPanelBusy = true;
            CastPanelProgress.Visibility = Visibility.Visible;
            CastSelectedDeviceButton.IsEnabled = false;
            CancelCastPanelButton.IsEnabled = false;
            CastPanelStatusText.Text = "Connecting to " + DisplayCastDeviceName(device) + "...";
            ShowVideoCastInfo("Connecting to " + DisplayCastDeviceName(device) + "...");
            Mouse.OverrideCursor = Cursors.Wait;

            // When the player panel is showing, this call hides the overlay instead, and the
            // progress text appears only in the player info line.
            ShowCastLoadingOverlay("Connecting to " + DisplayCastDeviceName(device) + "...");

            try
            {
                // Throws only after all three cast attempts have failed.
                await CastVideoWithRetryAsync(device, _pendingCastVideo);

                // Cleared so a later cancel does not resume local playback of a video that is now
                // on the device.
                _castPromptWasPlaying = false;
                // Set before the surface and info updates, because UpdatePlayerInfoText blanks the
                // info line while _currentVideo is null.
                _currentVideo = _pendingCastVideo;
                PrepareVideoSurfaceForCasting(_pendingCastVideo);
                LoadVideoMetadataEditor(_pendingCastVideo);
                UpdateVideoDetailsStrip(_pendingCastVideo);
                ShowCastingSurface();
                VideoDetailsStrip.Visibility = Visibility.Visible;
                VideoStatusText.Text = "Casting";
                UpdatePlayerInfoText();
                ShowVideoCastInfo("Casting to " + DisplayCastDeviceName(device));
                CastButton.Content = "Stop Cast (" + DisplayCastDeviceName(device) + ")";
                CastButton.IsEnabled = true;
                OptionsButton.IsEnabled = true;
                SetButtonActive(CastButton, true);
                // CloseCastPanel nulls _pendingCastVideo, so every use of it in this method has to
                // come before this call.
                CloseCastPanel();
            }
            catch (Exception ex)
            {
                // The panel stays open and _pendingCastVideo stays set, so the logging below can
                // still read its path.
                CastPanelStatusText.Text = "MelmeDor could not cast this video.";
                ShowVideoCastInfo("Video cast failed.");
                _vm.Logger.Log("Video cast failed for " + _pendingCastVideo.FilePath, ex);
            }
            finally
            {
                // Runs on success and failure alike, so the busy flag, cursor and progress bar are
                // never left on.
                HideCastLoadingOverlay();
                _castPanelBusy = false;
                Mouse.OverrideCursor = null;
                CastPanelProgress.Visibility = Visibility.Collapsed;
                // Select is re-enabled only while a device is still selected in the list.
                CastSelectedDeviceButton.IsEnabled = CastDeviceList.SelectedItem is CastDevice;
                CancelCastPanelButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// A double-click acts like the select button. The event args are passed on as
        /// RoutedEventArgs, which MouseButtonEventArgs derives from.
        /// </summary>
        private void CastDeviceList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (_castPanelBusy || CastDeviceList.SelectedItem is not CastDevice)
            {
                return;
            }

            CastSelectedDevice_Click(sender, e);
        }

        /// <summary>
        /// Closes the panel unless a cast is in progress. If local playback was running when the
        /// prompt opened, it is resumed and the controls show the playing state again.
        /// </summary>
        private void CancelCastPanel_Click(object sender, RoutedEventArgs e)
        {
            if (_castPanelBusy)
            {
                return;
            }

            CloseCastPanel();
            HideVideoCastInfo();
            if (_castPromptWasPlaying && _currentVideo != null)
            {
                PlayActiveVideo();
                _isPlaying = true;
                PlayButton.Content = "Pause";
                VideoStatusText.Text = "Playing";
                UpdatePlayerInfoText();
            }
            // Reset in every path that gets past the busy check, so the next prompt starts with a
            // clean value.
            _castPromptWasPlaying = false;
        }

        /// <summary>
        /// Tries three ways to cast, stopping at the first that succeeds: the original file, then
        /// an early-starting transcoded MP4, then a full transcoded MP4. The first two failures are
        /// logged and swallowed. If the last also fails, the direct-cast exception is rethrown, so
        /// the caller sees the first cause.
        /// </summary>
        private async Task CastVideoWithRetryAsync(CastDevice device, MediaItem video)
        {
            Exception? directError = null;

            try
            {
                ShowVideoCastInfo("Casting original file to " + DisplayCastDeviceName(device) + "...");
                await _vm.CastService.CastAsync(device, video);
                return;
            }
            catch (Exception ex)
            {
                directError = ex;
                _vm.Logger.Log("Direct video cast failed. Trying compatible stream. File: " + video.FilePath, ex);
            }

            try
            {
                // Replaces the previous message, so the overlay and info line show which fallback
                // stage is running.
                ShowVideoCastInfo("Direct File Play Failed: Transcoding faster MP4 stream. Starts in about 15 seconds...");
                await _vm.CastService.CastEarlyTranscodedVideoAsync(device, video);
                return;
            }
            catch (Exception ex)
            {
                _vm.Logger.Log(
                    "Faster compatible video cast stream failed for " + video.FilePath + ". Trying full MP4 stream.",
                    ex);
            }

            try
            {
                ShowVideoCastInfo("Direct File Play Failed: Transcoding full MP4 stream. This may take a few minutes...");
                await _vm.CastService.CastTranscodedVideoAsync(device, video);
            }
            catch (Exception ex)
            {
                _vm.Logger.Log("Compatible video cast stream failed for " + video.FilePath, ex);
                throw directError ?? ex;
            }
        }

        /// <summary>
        /// Shows a message, sets the wait cursor and blocks input to the whole page while the
        /// action runs. Hit testing and the cursor that was in effect beforehand are restored even
        /// when the action throws, so a wait cursor set by an outer caller survives.
        /// </summary>
        private async Task<T> RunFrozenVideoCastStepAsync<T>(string message, Func<Task<T>> action)
        {
            ShowVideoCastInfo(message);
            Cursor previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            VideoPageRoot.IsHitTestVisible = false;

            try
            {
                // Awaiting an empty job at Render priority lets the message and cursor paint
                // before the action starts work on the UI thread.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                return await action();
            }
            finally
            {
                VideoPageRoot.IsHitTestVisible = true;
                Mouse.OverrideCursor = previousCursor;
            }
        }

        /// <summary>
        /// Stores the message, which UpdatePlayerInfoText shows in place of its usual stage text.
        /// The overlay text changes only while the overlay is visible.
        /// </summary>
        private void ShowVideoCastInfo(string message)
        {
            _videoCastInfoMessage = message;
            if (CastLoadingOverlay.Visibility == Visibility.Visible)
            {
                CastLoadingStatusText.Text = message;
            }
            UpdatePlayerInfoText();
        }

        /// <summary>
        /// Clearing the message makes the info line fall back to the "stage: player" form.
        /// </summary>
        private void HideVideoCastInfo()
        {
            _videoCastInfoMessage = "";
            CastLoadingStatusText.Text = "";
            UpdatePlayerInfoText();
        }

        /// <summary>
        /// Shows the overlay only while the player panel is hidden. A stored cast message is
        /// preferred over the argument, so a later stage's text is not overwritten. UpdateLayout
        /// forces measure and arrange at once so the overlay is laid out before the cast begins.
        /// </summary>
        private void ShowCastLoadingOverlay(string message)
        {
            if (IsVideoPlayerVisible())
            {
                HideCastLoadingOverlay();
                return;
            }

            CastLoadingStatusText.Text = string.IsNullOrWhiteSpace(_videoCastInfoMessage)
                ? message
                : _videoCastInfoMessage;
            CastLoadingOverlay.Visibility = Visibility.Visible;
            CastLoadingOverlay.UpdateLayout();
        }

        private void HideCastLoadingOverlay()
        {
            CastLoadingOverlay.Visibility = Visibility.Collapsed;
            CastLoadingStatusText.Text = "";
        }

        /// <summary>
        /// True when the panel is visible, taller than 1 pixel by actual or set height, and slid at
        /// most 1 pixel above rest. For example, a panel halfway through hiding at Y = -200 counts
        /// as not visible. ShowPlayer repeats the same test inline.
        /// </summary>
        private bool IsVideoPlayerVisible()
        {
            return PlayerPanel.Visibility == Visibility.Visible
                   && (PlayerPanel.ActualHeight > 1 || PlayerPanel.Height > 1)
                   && PlayerSlideTransform.Y >= -1;
        }

        /// <summary>
        /// Builds the line shown under the player, either the current cast message or "stage:
        /// player".
        /// </summary>
        private void UpdatePlayerInfoText()
        {
            // Guards against the named element not existing yet.
            if (PlayerInfoText == null)
            {
                return;
            }

            if (_currentVideo == null)
            {
                PlayerInfoText.Text = "";
                PlayerInfoText.Visibility = Visibility.Collapsed;
                return;
            }

            // Casting outranks every local player flag, and after that the first true flag in this
            // order wins. With no flag set, the label is Windows Media Player.
            string player = _castingVideo
                ? "Cast"
                : _usingMpvPlayer
                    ? "MPV"
                    : _usingModernPlayer
                        ? "Modern Player"
                        : _usingVlcPlayer
                            ? "VLC"
                            : _usingFallbackPlayer
                                ? "Backup"
                                : "Windows Media Player";
            string? status = VideoStatusText.Text?.Trim();
            // Idle, Playing or an empty status map to "Player", and the known opening messages map
            // to "Opening". Any other status loses its ellipsis: "Buffering..." with VLC active
            // gives "Buffering: VLC".
            string stage = string.IsNullOrWhiteSpace(status) ||
                           status.Equals("Idle", StringComparison.OrdinalIgnoreCase) ||
                           status.Equals("Playing", StringComparison.OrdinalIgnoreCase)
                ? "Player"
                : status.Equals("Opening MPV...", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Opening modern player...", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Opening Windows player...", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Opening fallback...", StringComparison.OrdinalIgnoreCase)
                  || status.Equals("Opening VLC...", StringComparison.OrdinalIgnoreCase)
                    ? "Opening"
                    : status.Replace("...", "", StringComparison.Ordinal).Trim();
            PlayerInfoText.Text = string.IsNullOrWhiteSpace(_videoCastInfoMessage)
                ? stage + ": " + player
                : _videoCastInfoMessage;
            PlayerInfoText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Closes the options panel only when the save reports success, so a failed save keeps the
        /// editor open.
        /// </summary>
        private void SaveVideoMetadata_Click(object sender, RoutedEventArgs e)
        {
            if (SaveVideoMetadataFromOptions())
            {
                CloseOptions(true, false);
            }
        }

        /// <summary>
        /// Sends the active player to fullscreen, checking MPV, fallback, modern and VLC in that
        /// order before using the Windows player. Surfaces are restored first, because one removed
        /// for a pending layout change would still be collapsed or detached.
        /// </summary>
        private async void VideoFullscreen_Click(object sender, RoutedEventArgs e)
        {
            if (_currentVideo == null)
            {
                return;
            }

            try
            {
                await RestoreVideoSurfaceAfterLayoutChangeAsync();
                if (_usingMpvPlayer)
                {
                    ShowMpvVideoFullscreen();
                    return;
                }

                if (_usingFallbackPlayer)
                {
                    ShowFallbackVideoFullscreen();
                    return;
                }

                if (_usingModernPlayer)
                {
                    ShowModernVideoFullscreen();
                    return;
                }

                if (_usingVlcPlayer)
                {
                    ShowVlcVideoFullscreen();
                    return;
                }

                // The Windows player host is attached, shown and laid out, and a render pass is
                // allowed, before fullscreen is requested.
                AttachWindowsPlayerHost();
                PlayerHost.Visibility = Visibility.Visible;
                PlayerPanel.UpdateLayout();
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                _player.SetFullScreen(true);
            }
            catch (Exception ex)
            {
                // Errors are logged and shown to the user here, because an async void handler
                // gives its caller no way to catch them.
                _vm.Logger.Log("Video-only fullscreen failed: " + _currentVideo.FilePath, ex);
                ShowVideoMessage(
                    "Video fullscreen could not be started for this file.",
                    "MelmeDor");
            }
        }

        /// <summary>
        /// Marks a button's active state through its Tag: the string "Active" when on, null when
        /// off.
        /// </summary>
        private static void SetButtonActive(Button button, bool active)
        {
            button.Tag = active ? "Active" : null;
        }

        /// <summary>
        /// Null, empty or whitespace names show as "Unknown Device".
        /// </summary>
        private static string DisplayCastDeviceName(CastDevice device)
        {
            if (!string.IsNullOrWhiteSpace(device.Name))
            {
                return device.Name;
            }

            return "Unknown Device";
        }

        /// <summary>
        /// Shows the player panel at 560 pixels in large mode, otherwise 360. If it is already
        /// showing, running animations are stopped and the panel snaps to the target size.
        /// Otherwise it grows from 0 while sliding down from above over 260 ms, and the video
        /// surface is restored when the height animation completes.
        /// </summary>
        private void ShowPlayer()
        {
            int targetHeight = _largePlayer ? 560 : 360;

            if (PlayerPanel.Visibility == Visibility.Visible
                && (PlayerPanel.ActualHeight > 1 || PlayerPanel.Height > 1)
                && PlayerSlideTransform.Y >= -1)
            {
                // Passing null removes a running or held animation. Without it, the animated value
                // would keep overriding the local values set next.
                PlayerPanel.BeginAnimation(HeightProperty, null);
                PlayerPanel.BeginAnimation(OpacityProperty, null);
                PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
                PlayerPanel.Height = targetHeight;
                PlayerSlideTransform.Y = 0;
                PlayerPanel.Opacity = 1;
                return;
            }

            PlayerPanel.Visibility = Visibility.Visible;
            // Surfaces are collapsed and detached while the panel animates. The flag is set
            // directly, not through RemoveVideoSurfaceForLayoutChange, so it is set even without a
            // current video, and the restore in the Completed handler then runs.
            CollapseAllVideoSurfaces();
            DetachWindowsPlayerHost();
            DetachVlcVideoView();
            _videoSurfaceRemovedForLayout = true;

            PlayerPanel.BeginAnimation(HeightProperty, null);
            PlayerPanel.BeginAnimation(OpacityProperty, null);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
            PlayerPanel.Height = 0;
            // The panel starts a full target height above its slot, for example Y = -360 for the
            // normal size, and slides to 0 as it grows.
            PlayerSlideTransform.Y = -targetHeight;
            PlayerPanel.Opacity = 1;

            TimeSpan duration = TimeSpan.FromMilliseconds(260);
            IEasingFunction easing = new QuadraticEase
            {
                EasingMode = EasingMode.EaseOut
            };

            DoubleAnimation heightAnimation = new DoubleAnimation(targetHeight, duration)
            {
                EasingFunction = easing
            };

            DoubleAnimation slideAnimation = new DoubleAnimation(0, duration)
            {
                EasingFunction = easing
            };

            // Clears the finished animations and writes the final values as local values before
            // restoring the video surface.
            heightAnimation.Completed += async (_, _) =>
            {
                PlayerPanel.BeginAnimation(HeightProperty, null);
                PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
                PlayerPanel.Height = targetHeight;
                PlayerSlideTransform.Y = 0;
                await RestoreVideoSurfaceAfterLayoutChangeAsync();
            };

            PlayerPanel.BeginAnimation(HeightProperty, heightAnimation);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
        }

        private void HidePlayer()
        {
            AnimateHidePlayer();
        }

        /// <summary>
        /// Puts the panel in its hidden rest state at once: height 0, full opacity, slid up 360
        /// pixels and collapsed. The flag is cleared so no later restore reattaches a surface.
        /// </summary>
        private void HidePlayerImmediately()
        {
            CollapseAllVideoSurfaces();
            DetachWindowsPlayerHost();
            PlayerPanel.BeginAnimation(HeightProperty, null);
            PlayerPanel.BeginAnimation(OpacityProperty, null);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
            PlayerPanel.Height = 0;
            PlayerPanel.Opacity = 1;
            PlayerSlideTransform.Y = -360;
            PlayerPanel.Visibility = Visibility.Collapsed;
            _videoSurfaceRemovedForLayout = false;
        }

        /// <summary>
        /// Hides the panel by shrinking it to 0 and sliding it up over 240 ms with ease-in. An
        /// already-collapsed or near-zero panel takes the immediate path instead.
        /// </summary>
        private void AnimateHidePlayer()
        {
            CollapseAllVideoSurfaces();
            DetachWindowsPlayerHost();

            PlayerPanel.BeginAnimation(HeightProperty, null);
            PlayerPanel.BeginAnimation(OpacityProperty, null);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);

            // ActualHeight is used once layout has run, otherwise the set Height, so a panel still
            // mid-layout is measured too.
            double currentHeight = PlayerPanel.ActualHeight > 1 ? PlayerPanel.ActualHeight : PlayerPanel.Height;
            if (currentHeight <= 1 || PlayerPanel.Visibility != Visibility.Visible)
            {
                HidePlayerImmediately();
                return;
            }

            TimeSpan duration = TimeSpan.FromMilliseconds(240);
            IEasingFunction easing = new QuadraticEase
            {
                EasingMode = EasingMode.EaseIn
            };

            DoubleAnimation heightAnimation = new DoubleAnimation(0, duration)
            {
                EasingFunction = easing
            };

            // Slides by the panel's current height, for example -560 for a large panel, so it
            // moves fully out of view as it shrinks.
            DoubleAnimation slideAnimation = new DoubleAnimation(-currentHeight, duration)
            {
                EasingFunction = easing
            };

            heightAnimation.Completed += (_, _) =>
            {
                PlayerPanel.BeginAnimation(HeightProperty, null);
                PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
                PlayerPanel.Height = 0;
                PlayerPanel.Opacity = 1;
                // Ends in the same rest state as HidePlayerImmediately, including Y = -360
                // whatever height was animated. The owner surface refresh is started without
                // waiting for it.
                PlayerSlideTransform.Y = -360;
                PlayerPanel.Visibility = Visibility.Collapsed;
                _videoSurfaceRemovedForLayout = false;
                _ = RefreshOwnerSurfaceAsync();
            };

            PlayerPanel.BeginAnimation(HeightProperty, heightAnimation);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
        }

        /// <summary>
        /// Sets a new height without animation. The surface is removed first, and put back only
        /// after a forced layout and a render pass, so it is restored at the new size.
        /// </summary>
        private async void ResizePlayerWithoutAnimation(double height)
        {
            RemoveVideoSurfaceForLayoutChange();

            PlayerPanel.BeginAnimation(HeightProperty, null);
            PlayerPanel.BeginAnimation(OpacityProperty, null);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
            PlayerPanel.Opacity = 1;
            PlayerPanel.Height = height;

            PlayerPanel.UpdateLayout();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await RestoreVideoSurfaceAfterLayoutChangeAsync();
            await RefreshOwnerSurfaceAsync();
        }

        /// <summary>
        /// Does nothing without a current video or a visible panel. Otherwise it removes the
        /// surface, stops every animation on the panel including margin, and restarts
        /// _resizeRefreshTimer. Stopping before starting restarts the timer's wait, so a burst of
        /// calls leads to one later tick.
        /// </summary>
        private void QueueVideoSurfaceResizeRefresh()
        {
            if (_currentVideo == null || PlayerPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            RemoveVideoSurfaceForLayoutChange();
            PlayerPanel.BeginAnimation(HeightProperty, null);
            PlayerPanel.BeginAnimation(OpacityProperty, null);
            PlayerPanel.BeginAnimation(MarginProperty, null);
            PlayerSlideTransform.BeginAnimation(TranslateTransform.YProperty, null);
            PlayerPanel.Opacity = 1;
            _resizeRefreshTimer.Stop();
            _resizeRefreshTimer.Start();
        }

        /// <summary>
        /// Forces layout on the panel and the surface layer before restoring, so the restored
        /// surface picks up the new size. Has the same guard as the queued refresh.
        /// </summary>
        private async Task RefreshVideoSurfaceAfterLayoutChangeAsync()
        {
            if (_currentVideo == null || PlayerPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            PlayerPanel.UpdateLayout();
            VideoSurfaceLayer.UpdateLayout();
            await RestoreVideoSurfaceAfterLayoutChangeAsync();
            await RefreshOwnerSurfaceAsync();
        }

        /// <summary>
        /// Hides all five video surfaces and detaches the Windows host and the VLC view. It is a
        /// no-op without a video or when the surfaces are already removed, so repeated calls before
        /// a restore do not detach twice.
        /// </summary>
        private void RemoveVideoSurfaceForLayoutChange()
        {
            if (_currentVideo == null || _videoSurfaceRemovedForLayout)
            {
                return;
            }

            _videoSurfaceRemovedForLayout = true;
            PlayerHost.Visibility = Visibility.Collapsed;
            ModernVideoView.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Collapsed;
            VlcVideoView.Visibility = Visibility.Collapsed;
            CastingSurface.Visibility = Visibility.Collapsed;
            DetachWindowsPlayerHost();
            DetachVlcVideoView();
        }

        /// <summary>
        /// Clears the flag before the video check, so it cannot stay set once there is no video.
        /// The surface is re-shown only after a render pass, once the new layout is in place.
        /// </summary>
        private async Task RestoreVideoSurfaceAfterLayoutChangeAsync()
        {
            if (!_videoSurfaceRemovedForLayout)
            {
                return;
            }

            _videoSurfaceRemovedForLayout = false;
            if (_currentVideo == null)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            RestoreActiveVideoSurfaceAfterOverlay();
            await RefreshOwnerSurfaceAsync();
        }

        /// <summary>
        /// Slides the cast panel in over 220 ms and insets the page content 372 pixels on the right
        /// to make room. The video surface stays removed until the slide completes.
        /// </summary>
        private void OpenCastPanel()
        {
            RemoveVideoSurfaceForLayoutChange();
            CastPanel.Visibility = Visibility.Visible;
            _castPanelOpen = true;
            CastButton.Content = "Close Cast";
            SetButtonActive(CastButton, true);
            SetSidePanelContentInset(372, TimeSpan.FromMilliseconds(220));
            DoubleAnimation slideAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                }
            };

            slideAnimation.Completed += async (_, _) =>
            {
                await RestoreVideoSurfaceAfterLayoutChangeAsync();
            };
            CastSlideTransform.BeginAnimation(TranslateTransform.XProperty, slideAnimation);
            // Removes any opacity animation so the local opacity of 1 takes effect.
            CastPanel.BeginAnimation(OpacityProperty, null);
            CastPanel.Opacity = 1;
        }

        /// <summary>
        /// Returns early when the panel is neither marked open nor visible. Otherwise it clears the
        /// pending video, device list and status, and slides the panel 380 pixels to the right
        /// before collapsing it. The cast button label and active state follow whether the cast
        /// service is still casting.
        /// </summary>
        private void CloseCastPanel()
        {
            if (!_castPanelOpen && CastPanel.Visibility != Visibility.Visible)
            {
                return;
            }

            RemoveVideoSurfaceForLayoutChange();
            _castPanelOpen = false;
            _pendingCastVideo = null;
            _castDevices = new List<CastDevice>();
            CastDeviceList.ItemsSource = null;
            CastPanelProgress.Visibility = Visibility.Collapsed;
            CastPanelStatusText.Text = "";
            CastButton.Content = _vm.CastService.IsCasting && _vm.CastService.CurrentDevice != null
                ? "Stop Cast (" + DisplayCastDeviceName(_vm.CastService.CurrentDevice) + ")"
                : "Cast";
            SetButtonActive(CastButton, _vm.CastService.IsCasting);

            DoubleAnimation slideAnimation = new DoubleAnimation(380, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseIn
                }
            };

            slideAnimation.Completed += async (_, _) =>
            {
                CastPanel.Visibility = Visibility.Collapsed;
                await RestoreVideoSurfaceAfterLayoutChangeAsync();
            };
            // The content keeps a 372-pixel inset while the options panel is open, and the inset
            // change runs over 180 ms, shorter than the 220 ms slide.
            SetSidePanelContentInset(_optionsOpen ? 372 : 0, TimeSpan.FromMilliseconds(180));
            CastSlideTransform.BeginAnimation(TranslateTransform.XProperty, slideAnimation);
        }

        /// <summary>
        /// Sets the right margin of the page content to rightInset. The player panel jumps straight
        /// to its new margin and is laid out at once, while the filter bar, list and pager animate
        /// to theirs. Each element keeps its own top and bottom margins. The easing is ease-out
        /// when opening a panel and ease-in when closing one.
        /// </summary>
        private void SetSidePanelContentInset(double rightInset, TimeSpan duration)
        {
            Thickness playerMargin = new Thickness(0, 0, rightInset, 0);
            IEasingFunction easing = new QuadraticEase
            {
                EasingMode = rightInset > 0 ? EasingMode.EaseOut : EasingMode.EaseIn
            };

            PlayerPanel.BeginAnimation(MarginProperty, null);
            PlayerPanel.Margin = playerMargin;
            PlayerPanel.UpdateLayout();
            AnimatePanelInset(CategoryFilterPanel, new Thickness(0, 8, rightInset, 0), duration, easing);
            AnimatePanelInset(VideoListFrame, new Thickness(0, 14, rightInset, 8), duration, easing);
            AnimatePanelInset(PagerPanel, playerMargin, duration, easing);
            RefreshOwnerSurfaceAsync();
        }

        /// <summary>
        /// The ThicknessAnimation runs from the element's current margin to the target, and holds
        /// the target when it ends.
        /// </summary>
        private static void AnimatePanelInset(FrameworkElement element, Thickness target, TimeSpan duration, IEasingFunction easing)
        {
            element.BeginAnimation(MarginProperty, new ThicknessAnimation(target, duration)
            {
                EasingFunction = easing
            });
        }
    }
}
