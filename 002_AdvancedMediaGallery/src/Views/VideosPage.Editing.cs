/*
 * Runs the video page's edit side panel, the metadata editor inside it, the delete confirmation,
 * and the pausing and hiding of video around dialogs. OpenOptions and CloseOptions slide the
 * panel's TranslateTransform X between 380 (off-screen) and 0. Each removes the video surface
 * before the layout change and restores it once the slide ends. LoadVideoMetadataEditor fills the
 * controls from a MediaItem, and SaveVideoMetadataFromOptions writes them back.
 * HasVideoMetadataChanges and GetVideoMetadataChangeSummary compare the same normalized values, so
 * the save prompt and its summary agree. Dialogs run between PauseAndHideVideoForOverlay and
 * RestoreVideoAfterOverlay, which reattach whichever surface the _castingVideo and _using*Player
 * flags select.
 */
using AdvancedMediaGallery.Models;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Linq;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : System.Windows.Controls.UserControl, AdvancedMediaGallery.Views.ISearchRefreshable
{
    /// <summary>
    /// Hands the screen over to casting: the timer and every local backend are stopped, and every
    /// _using*Player flag is cleared so no local surface is restored later. Any failure while
    /// stopping is logged and not rethrown, so the state and button reset below still run. The cast
    /// counts as playing, so the Play button reads "Pause", while seeking and fullscreen are
    /// disabled because there is no local position to drive.
    /// </summary>
    private void PrepareVideoSurfaceForCasting(MediaItem video)
    {
        this._timer.Stop();
        this.StopVlc();
        this.StopMpvPlayer();
        try
        {
            this._player.Stop();
            this._player.Open("");
            this.FallbackVideo.Stop();
            this.FallbackVideo.Source = null;
            this.StopModernPlayer();
        }
        catch (Exception ex)
        {
            this._vm.Logger.Log("Video playback could not be paused for casting cleanly.", ex);
        }

        this._currentVideo = video;
        this._isPlaying = true;
        this._castVideoPaused = false;
        this._usingModernPlayer = false;
        this._usingFallbackPlayer = false;
        this._usingVlcPlayer = false;
        this._videoSurfaceRemovedForLayout = false;
        this._openingTicks = 0;
        this._codecAlertShown = false;

        // This collapse runs while _castingVideo may still be false, so it can hide
        // CastingSurface; ShowCastingSurface then raises the flag and shows it again.
        this.CollapseAllVideoSurfaces();
        this.DetachWindowsPlayerHost();
        this.ShowCastingSurface();

        this.PlayButton.Content = "Pause";
        this.PlayButton.IsEnabled = true;
        this.StopButton.IsEnabled = true;
        this.Seek.IsEnabled = false;
        this.VideoFullscreenButton.IsEnabled = false;
        this.OptionsButton.IsEnabled = true;
        this.CastButton.IsEnabled = true;
        this.VlcFallbackButton.Visibility = System.Windows.Visibility.Collapsed;
        this.VideoDetailsStrip.Visibility = System.Windows.Visibility.Visible;
        this.VideoStatusText.Text = "Casting";
        this.UpdatePlayerInfoText();

        // _seekLock is raised only around these programmatic writes, so code that checks it can
        // tell this reset apart from a user moving the slider.
        this._seekLock = true;
        this.Seek.Value = 0;
        this.VideoProgress.Value = 0;
        this._seekLock = false;
        this.TimeText.Text = "00:00/00:00";

        this.RestoreMusic();
    }

    /// <summary>
    /// _castingVideo is set before CollapseAllVideoSurfaces on purpose: that method leaves
    /// CastingSurface alone only while the flag is true, so the order keeps the casting surface
    /// from being hidden. UpdateLayout makes the surface measure and arrange at once instead of on
    /// the next layout pass.
    /// </summary>
    private void ShowCastingSurface()
    {
        this._castingVideo = true;
        this.ShowPlayer();

        this.CollapseAllVideoSurfaces();
        this.DetachWindowsPlayerHost();

        this.VideoSurfaceLayer.Background = System.Windows.Media.Brushes.Black;
        this.CastingSurface.Visibility = System.Windows.Visibility.Visible;
        this.CastingSurface.UpdateLayout();
    }

    /// <summary>
    /// The cast panel is closed first, so only one side panel takes the 372-pixel inset at a time.
    /// The inset uses the same 220 ms as the slide, so content and panel move together.
    /// </summary>
    private void OpenOptions()
    {
        this.CloseCastPanel();
        this.RemoveVideoSurfaceForLayoutChange();

        this.OptionsPanel.Visibility = System.Windows.Visibility.Visible;
        this._optionsOpen = true;
        this.OptionsButton.Content = "Close Edit";
        SetButtonActive(this.OptionsButton, true);
        this.SetSidePanelContentInset(372, TimeSpan.FromMilliseconds(220));

        // Clearing any running opacity animation lets the local value of 1 take effect; otherwise
        // a held animation would keep overriding it.
        this.OptionsPanel.BeginAnimation(dp: System.Windows.UIElement.OpacityProperty, animation: null);
        this.OptionsPanel.Opacity = 1;

        // This animation has only a To value of 0, so it starts from the current X: 380 when the
        // panel was closed, or a midway value if a close was still running. Its default
        // hold-at-end keeps X at 0 after it finishes.
        var openAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, System.TimeSpan.FromMilliseconds(220));
        openAnimation.EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // The video surface comes back only after the slide completes, so it is not shown while
        // the layout is still moving.
        openAnimation.Completed += async (_, _) =>
            await this.RestoreVideoSurfaceAfterLayoutChangeAsync();

        this.OptionsSlideTransform.BeginAnimation(dp: System.Windows.Media.TranslateTransform.XProperty, animation: openAnimation);
    }

    /// <summary>
    /// Returns false only when the user chose to save and the save failed (for example, no date was
    /// picked); the panel then stays open. Declining the prompt closes the panel without saving.
    /// When the panel is neither marked open nor visible, it returns true and does nothing.
    /// </summary>
    private bool CloseOptions(bool animate, bool confirmSave)
    {
        if (!this._optionsOpen && this.OptionsPanel.Visibility != System.Windows.Visibility.Visible)
        {
            return true;
        }

        if (confirmSave && this.HasVideoMetadataChanges())
        {
            var save = this.ConfirmVideoMessage(
                $"Save changes to this video before closing options?{Environment.NewLine}{Environment.NewLine}{this.GetVideoMetadataChangeSummary()}",
                "Save video changes?");

            if (save && !this.SaveVideoMetadataFromOptions())
            {
                return false;
            }
        }

        this._optionsOpen = false;
        this.OptionsButton.Content = "Edit";
        SetButtonActive(this.OptionsButton, false);

        // Immediate path: the panel jumps to X = 380 and collapses in one step. The inset stays at
        // 372 when the cast panel is open, so that panel keeps its space.
        if (!animate)
        {
            this.RemoveVideoSurfaceForLayoutChange();
            // The held open animation is cleared first, or it would keep X at 0 over this value.
            this.OptionsSlideTransform.BeginAnimation(dp: System.Windows.Media.TranslateTransform.XProperty, animation: null);
            this.OptionsSlideTransform.X = 380;
            this.OptionsPanel.Opacity = 1;
            this.OptionsPanel.Visibility = System.Windows.Visibility.Collapsed;
            this.SetSidePanelContentInset(this._castPanelOpen ? 372 : 0, TimeSpan.Zero);
            this.RestoreVideoSurfaceAfterLayoutChangeAsync();
            return true;
        }

        this.RemoveVideoSurfaceForLayoutChange();

        // Slides out to X = 380 over 180 ms with an ease-in curve. Visibility is collapsed only in
        // Completed, so the panel stays drawn while it moves.
        var closeAnimation = new System.Windows.Media.Animation.DoubleAnimation(380, System.TimeSpan.FromMilliseconds(180));
        closeAnimation.EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        closeAnimation.Completed += async (_, _) =>
        {
            this.OptionsPanel.Visibility = System.Windows.Visibility.Collapsed;
            await this.RestoreVideoSurfaceAfterLayoutChangeAsync();
        };

        this.SetSidePanelContentInset(this._castPanelOpen ? 372 : 0, TimeSpan.FromMilliseconds(180));
        this.OptionsSlideTransform.BeginAnimation(dp: System.Windows.Media.TranslateTransform.XProperty, animation: closeAnimation);

        return true;
    }

    /// <summary>
    /// Title, caption, date and time are filled directly. The time is normalized first, so a stored
    /// "14:05" becomes "2:05 PM" and then sets the hour to "2", the minute to "05" and the period
    /// to "PM". A stored category that is not known is treated as empty and shows NoCategory.
    /// </summary>
    private void LoadVideoMetadataEditor(MediaItem video)
    {
        this.VideoTitleBox.Text = video.Title;
        this.VideoCaptionBox.Text = video.Caption;
        this.VideoDateBox.SelectedDate = video.DisplayDate.Date;
        this.SetVideoTimeFields(NormalizeDisplayTime(video.Time));

        // While this flag is up, VideoCategoryBox_SelectionChanged returns early. Without it,
        // replacing ItemsSource and SelectedItem would reset the subcategory to NoCategory before
        // SetVideoSubCategorySelection could apply the stored one.
        this._loadingVideoMetadataControls = true;

        var normalizedCategory = HasKnownVideoCategory(video.Category) ? NormalizeCategory(video.Category) : "";

        // The list is NoCategory first, followed by the configured categories normalized and
        // sorted.
        this.VideoCategoryBox.ItemsSource = new[] { NoCategory }.Concat(_vm.Config.VideoCategories.Select(NormalizeCategory).OrderBy(c => c)).ToList();
        this.VideoCategoryBox.SelectedItem = string.IsNullOrWhiteSpace(normalizedCategory) ? NoCategory : normalizedCategory;
        this.LoadVideoSubCategoryBox(normalizedCategory);
        this.SetVideoSubCategorySelection(normalizedCategory, video.SubCategory);

        this._loadingVideoMetadataControls = false;
        this.DeleteVideoButton.Visibility = _vm.Config.EnableFileDeletion
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Only user changes reach the body. The subcategory list is rebuilt for the newly chosen
    /// category and reset to NoCategory, because the old subcategory may not belong to it.
    /// </summary>
    private void VideoCategoryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (this._loadingVideoMetadataControls)
        {
            return;
        }

        this.LoadVideoSubCategoryBox(this.GetSelectedVideoCategory());
        this.VideoSubCategoryBox.SelectedItem = NoCategory;
    }

    /// <summary>
    /// With no category, the box is disabled and dimmed to 45% opacity but still holds NoCategory,
    /// so reads from it still return a value.
    /// </summary>
    private void LoadVideoSubCategoryBox(string? category)
    {
        var items = new[] { NoCategory }.Concat(GetVideoSubCategories(category)).ToList();
        this.VideoSubCategoryBox.ItemsSource = items;
        this.VideoSubCategoryBox.IsEnabled = !string.IsNullOrWhiteSpace(category);
        this.VideoSubCategoryBox.Opacity = string.IsNullOrWhiteSpace(category) ? 0.45 : 1.0;
        this.VideoSubCategoryBox.SelectedItem = NoCategory;
    }

    /// <summary>
    /// Both SelectedItem and Text are set because saving and change detection read
    /// VideoSubCategoryBox.Text. A subcategory that GetValidVideoSubCategoryFor rejects for this
    /// category shows as NoCategory.
    /// </summary>
    private void SetVideoSubCategorySelection(string? category, string? subCategory)
    {
        var valid = GetValidVideoSubCategoryFor(category, subCategory);
        this.VideoSubCategoryBox.SelectedItem = string.IsNullOrWhiteSpace(valid) ? NoCategory : valid;
        this.VideoSubCategoryBox.Text = string.IsNullOrWhiteSpace(valid) ? NoCategory : valid;
    }

    /// <summary>
    /// Does nothing without a current video or when file deletion is disabled in config. It
    /// remembers the item and whether it was playing, so Cancel can resume exactly that state. The
    /// video is paused only if it was playing, but every surface is hidden in either case before
    /// the confirmation panel appears.
    /// </summary>
    private void DeleteVideo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_currentVideo == null || !this._vm.Config.EnableFileDeletion)
        {
            return;
        }

        this._pendingDeleteVideo = this._currentVideo;
        this._deletePromptWasPlaying = this._isPlaying;

        if (this._isPlaying)
        {
            this.PauseActiveVideo();
            this._isPlaying = false;
            this.PlayButton.Content = "Play";
            this.VideoStatusText.Text = "Paused";
            this.UpdatePlayerInfoText();
        }

        this.HideActiveVideoSurfaceForOverlay();

        this.DeletePanelFileName.Text = this._pendingDeleteVideo.FileName;
        this.DeletePanelError.Text = "";
        this.DeletePanelError.Visibility = System.Windows.Visibility.Collapsed;
        this.DeleteConfirmPanel.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Resumes playback only if it was playing when the prompt opened, then clears that remembered
    /// state so it cannot carry over to a later prompt.
    /// </summary>
    private void CancelDeleteVideo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this._pendingDeleteVideo = null;
        this.HideDeleteConfirmationInOptions();
        this.RestoreVideoAfterOverlay(this._deletePromptWasPlaying);
        this._deletePromptWasPlaying = false;
    }

    /// <summary>
    /// The pending item is taken and cleared before anything else, so a repeated click returns at
    /// the guard. All backends are stopped and their sources cleared before DeleteMediaFile runs.
    /// </summary>
    private void ConfirmDeleteVideo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_pendingDeleteVideo == null)
        {
            return;
        }

        var itemToDelete = this._pendingDeleteVideo;
        this._pendingDeleteVideo = null;
        this.HideDeleteConfirmationInOptions();
        this.StopActiveVideoForDelete();

        // On failure, the confirmation panel is shown again with the file name and the error text
        // from the view model.
        if (!this._vm.DeleteMediaFile(itemToDelete, out string error))
        {
            this.DeletePanelFileName.Text = itemToDelete.FileName;
            this.DeletePanelError.Text = error;
            this.DeletePanelError.Visibility = System.Windows.Visibility.Visible;
            this.DeleteConfirmPanel.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        // On success, playback is fully stopped and the page re-renders.
        this.StopPlayback(true);
        this.Render();
    }

    /// <summary>
    /// Like the casting handover, but it ends in a stopped state: the modern view's source is also
    /// cleared and _usingMpvPlayer is reset too. Stop errors are logged so the flag and UI reset
    /// still happen.
    /// </summary>
    private void StopActiveVideoForDelete()
    {
        this._timer.Stop();
        this.StopModernPlayer();
        this.StopMpvPlayer();
        this.StopVlc();

        try
        {
            this._player.Stop();
            this._player.Open("");
            this.FallbackVideo.Stop();
            this.FallbackVideo.Source = null;
            this.ModernVideoView.Source = null;
        }
        catch (Exception ex)
        {
            this._vm.Logger.Log("Video playback could not be stopped before delete.", ex);
        }

        this._isPlaying = false;
        this._usingMpvPlayer = false;
        this._usingModernPlayer = false;
        this._usingFallbackPlayer = false;
        this._usingVlcPlayer = false;
        this.PlayButton.Content = "Play";
        this.VideoStatusText.Text = "Stopped";
        this.UpdatePlayerInfoText();

        this.CollapseAllVideoSurfaces();
        this.DetachWindowsPlayerHost();
        this.ModernVideoView.Visibility = System.Windows.Visibility.Collapsed;
        this.FallbackVideo.Visibility = System.Windows.Visibility.Collapsed;
        this.VlcVideoView.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Clears the file name and error text, so a later prompt never shows a stale error.
    /// </summary>
    private void HideDeleteConfirmationInOptions()
    {
        this.DeleteConfirmPanel.Visibility = System.Windows.Visibility.Collapsed;
        this.DeletePanelFileName.Text = "";
        this.DeletePanelError.Text = "";
        this.DeletePanelError.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Pauses and hides the video, shows the message, and restores the video as soon as
    /// OverlayDialog.Show returns.
    /// </summary>
    private void ShowVideoMessage(string message, string title = "MelmeDor")
    {
        var wasPlaying = this.PauseAndHideVideoForOverlay();

        AdvancedMediaGallery.Services.OverlayDialog.Show(this, message, title);

        this.RestoreVideoAfterOverlay(wasPlaying);
    }

    /// <summary>
    /// Same wrapping as ShowVideoMessage. The video is restored before the user's answer is
    /// returned, so callers see the surface back before acting on it.
    /// </summary>
    private bool ConfirmVideoMessage(string message, string title = "Confirm")
    {
        var wasPlaying = this.PauseAndHideVideoForOverlay();

        var result = AdvancedMediaGallery.Services.OverlayDialog.Confirm(this, message, title);

        this.RestoreVideoAfterOverlay(wasPlaying);
        return result;
    }

    /// <summary>
    /// Returns the state from before the pause, so RestoreVideoAfterOverlay can decide whether to
    /// resume. Surfaces are hidden even when nothing was playing.
    /// </summary>
    private bool PauseAndHideVideoForOverlay()
    {
        var wasPlaying = this._isPlaying;

        if (this._isPlaying)
        {
            this.PauseActiveVideo();
            this._isPlaying = false;
            this.PlayButton.Content = "Play";
            this.VideoStatusText.Text = "Paused";
            this.UpdatePlayerInfoText();
        }

        this.HideActiveVideoSurfaceForOverlay();

        return wasPlaying;
    }

    /// <summary>
    /// The surface is always restored, but playback resumes only when it was playing before and a
    /// current video still exists. After a delete clears the video, only the surface step runs.
    /// </summary>
    private void RestoreVideoAfterOverlay(bool resumeIfWasPlaying)
    {
        this.RestoreActiveVideoSurfaceAfterOverlay();

        if (!resumeIfWasPlaying || this._currentVideo == null)
        {
            return;
        }

        this.PlayActiveVideo();
        this._isPlaying = true;
        this.PlayButton.Content = "Pause";
        this.VideoStatusText.Text = "Playing";
        this.UpdatePlayerInfoText();
    }

    private void HideActiveVideoSurfaceForOverlay()
    {
        this.CollapseAllVideoSurfaces();
        this.DetachWindowsPlayerHost();
    }

    /// <summary>
    /// Surfaces are chosen in a fixed priority: casting, then mpv, then the modern view or the
    /// Windows player (only when neither fallback nor VLC is in use), and finally fallback and/or
    /// VLC. For example, with _usingModernPlayer and _usingVlcPlayer both true, the check below
    /// fails and the VLC branch is taken. Nothing is restored without a current video.
    /// </summary>
    private void RestoreActiveVideoSurfaceAfterOverlay()
    {
        if (this._currentVideo == null)
        {
            return;
        }

        if (this._castingVideo)
        {
            this.ShowCastingSurface();
            return;
        }

        if (this._usingMpvPlayer)
        {
            // mpv and the Windows player share PlayerHost, so attaching mpv's panel replaces
            // whatever child was there.
            this.AttachMpvPlayerHost();
            this.PlayerHost.Visibility = System.Windows.Visibility.Visible;
            this.ModernVideoView.Visibility = System.Windows.Visibility.Collapsed;
            this.FallbackVideo.Visibility = System.Windows.Visibility.Collapsed;
            this.VlcVideoView.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        if (!this._usingFallbackPlayer && !this._usingVlcPlayer)
        {
            if (this._usingModernPlayer)
            {
                this.DetachWindowsPlayerHost();
                this.PlayerHost.Visibility = System.Windows.Visibility.Collapsed;
                this.ModernVideoView.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                this.AttachWindowsPlayerHost();
                this.PlayerHost.Visibility = System.Windows.Visibility.Visible;
                this.ModernVideoView.Visibility = System.Windows.Visibility.Collapsed;
            }

            this.FallbackVideo.Visibility = System.Windows.Visibility.Collapsed;
            this.VlcVideoView.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // Reached only when fallback or VLC is in use. The fallback element and the VLC view are
        // each shown according to their own flag, and the VLC view is detached from its player
        // when it is unused.
        this.DetachWindowsPlayerHost();
        this.PlayerHost.Visibility = System.Windows.Visibility.Collapsed;
        this.ModernVideoView.Visibility = System.Windows.Visibility.Collapsed;
        this.FallbackVideo.Visibility = this._usingFallbackPlayer
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        if (this._usingVlcPlayer)
        {
            this.AttachVlcVideoView();
            this.VlcVideoView.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            this.DetachVlcVideoView();
            this.VlcVideoView.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Hides every local surface and unhooks the VLC view from its player. CastingSurface stays
    /// visible while casting. PlayerHost's child is left in place, which is why callers also run
    /// DetachWindowsPlayerHost.
    /// </summary>
    private void CollapseAllVideoSurfaces()
    {
        this.PlayerHost.Visibility = System.Windows.Visibility.Collapsed;
        this.ModernVideoView.Visibility = System.Windows.Visibility.Collapsed;
        this.FallbackVideo.Visibility = System.Windows.Visibility.Collapsed;
        this.VlcVideoView.Visibility = System.Windows.Visibility.Collapsed;

        if (!this._castingVideo) this.CastingSurface.Visibility = System.Windows.Visibility.Collapsed;

        this.DetachVlcVideoView();
    }

    /// <summary>
    /// Assigns the child only when it differs, so a control that is already hosted is not
    /// re-parented.
    /// </summary>
    private void AttachWindowsPlayerHost()
    {
        if (!ReferenceEquals(this.PlayerHost.Child, this._player))
        {
            this.PlayerHost.Child = this._player;
        }
    }

    private void AttachMpvPlayerHost()
    {
        if (!ReferenceEquals(this.PlayerHost.Child, this._mpvPanel))
        {
            this.PlayerHost.Child = this._mpvPanel;
        }
    }

    /// <summary>
    /// Removes whichever child is hosted (Windows player or mpv panel) and collapses the host.
    /// </summary>
    private void DetachWindowsPlayerHost()
    {
        if (this.PlayerHost.Child != null)
        {
            this.PlayerHost.Child = null;
        }

        this.PlayerHost.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Binds the VLC view only when a VLC player exists and the view is not already bound to one.
    /// </summary>
    private void AttachVlcVideoView()
    {
        if (this._vlcPlayer != null && this.VlcVideoView.MediaPlayer == null)
        {
            this.VlcVideoView.MediaPlayer = this._vlcPlayer;
        }
    }

    private void DetachVlcVideoView()
    {
        if (this.VlcVideoView.MediaPlayer != null)
        {
            this.VlcVideoView.MediaPlayer = null;
        }
    }

    /// <summary>
    /// Uses MainWindow's own refresh when hosted there. When there is no window, or it is another
    /// window type, GetWindow or the cast yields null and the shared OverlaySurfaceRefresher is
    /// used.
    /// </summary>
    private System.Threading.Tasks.Task RefreshOwnerSurfaceAsync()
    {
        var window = System.Windows.Window.GetWindow(dependencyObject: this) as MainWindow;
        return window == null
            ? AdvancedMediaGallery.Services.OverlaySurfaceRefresher.RefreshAsync(this)
            : window.RefreshAppSurfaceAsync();
    }

    /// <summary>
    /// Each list starts with "" to mean no time. Hours are unpadded "1" to "12" and minutes are
    /// "00" to "59", matching the "h" and "mm" formats in SetVideoTimeFields, so those strings
    /// select existing items.
    /// </summary>
    private void LoadVideoTimePicker()
    {
        this.VideoHourBox.ItemsSource = new[] { "" }.Concat(System.Linq.Enumerable.Range(1, 12).Select(hour => hour.ToString(provider: System.Globalization.CultureInfo.InvariantCulture))).ToList();
        this.VideoMinuteBox.ItemsSource = new[] { "" }.Concat(System.Linq.Enumerable.Range(0, 60).Select(minute => minute.ToString("00", System.Globalization.CultureInfo.InvariantCulture))).ToList();
        this.VideoPeriodBox.ItemsSource = new[] { "", "AM", "PM" };
    }

    /// <summary>
    /// Keeps only the calendar date. It returns false when no date is picked, and callers treat
    /// that as a missing required field.
    /// </summary>
    private bool TryGetSelectedVideoDate(out DateTime date)
    {
        if (this.VideoDateBox.SelectedDate is DateTime selectedDate)
        {
            date = selectedDate.Date;
            return true;
        }

        date = default;
        return false;
    }

    /// <summary>
    /// Converts any accepted time text into the "h:mm tt" form the pickers produce, so "14:05" and
    /// "2:05 PM" both become "2:05 PM". Empty or unparseable input gives "".
    /// </summary>
    private static string NormalizeDisplayTime(string? time)
    {
        if (string.IsNullOrWhiteSpace(time))
        {
            return "";
        }

        if (DateTime.TryParse(time.Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.NoCurrentDateDefault,
                out var parsedDateTime))
        {
            return parsedDateTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Text that DateTime rejects but TimeSpan accepts is added to today's date. Whole days
        // therefore roll over and only the clock part shows: a span of one day and two hours
        // prints as "2:00 AM".
        if (System.TimeSpan.TryParse(time.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var parsedTimeSpan))
        {
            var sameDay = System.DateTime.Today.Add(parsedTimeSpan);
            return sameDay.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        return "";
    }

    /// <summary>
    /// All three parts must be chosen. For example, "2", "05" and "PM" give "2:05 PM", the same
    /// shape NormalizeDisplayTime returns. A partial choice gives "", which saves as no time.
    /// </summary>
    private string GetSelectedVideoTime()
    {
        var hour = this.VideoHourBox.SelectedItem as string ?? "";
        var minute = this.VideoMinuteBox.SelectedItem as string ?? "";
        var period = this.VideoPeriodBox.SelectedItem as string ?? "";

        if (!string.IsNullOrWhiteSpace(hour) && !string.IsNullOrWhiteSpace(minute) && !string.IsNullOrWhiteSpace(period))
        {
            return $"{hour}:{minute} {period}";
        }

        return "";
    }

    /// <summary>
    /// Missing or unparseable text blanks all three boxes instead of leaving old values selected.
    /// </summary>
    private void SetVideoTimeFields(string? time)
    {
        if (string.IsNullOrWhiteSpace(time) || !DateTime.TryParse(time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var parsed))
        {
            this.VideoHourBox.SelectedItem = "";
            this.VideoMinuteBox.SelectedItem = "";
            this.VideoPeriodBox.SelectedItem = "";
            return;
        }

        this.VideoHourBox.SelectedItem = parsed.ToString("h", System.Globalization.CultureInfo.InvariantCulture);
        this.VideoMinuteBox.SelectedItem = parsed.ToString("mm", System.Globalization.CultureInfo.InvariantCulture);
        this.VideoPeriodBox.SelectedItem = parsed.ToString("tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void FocusVideoTime_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        this.VideoHourBox.Focus();
    }

    /// <summary>
    /// Returns false without a current video or when no date is chosen. In the second case a
    /// message is shown and the date box focused, and CloseOptions keeps the panel open. Text is
    /// trimmed, and the subcategory is checked against the newly chosen category so a mismatched
    /// pair is not saved. After saving, the editor is reloaded from the item, so it shows
    /// normalized values.
    /// </summary>
    private bool SaveVideoMetadataFromOptions()
    {
        if (_currentVideo == null)
        {
            return false;
        }

        if (!this.TryGetSelectedVideoDate(out var selectedDate))
        {
            this.ShowVideoMessage("Please choose a date before saving.", "Date required");
            this.VideoDateBox.Focus();
            return false;
        }

        this._currentVideo.Title = this.VideoTitleBox.Text.Trim();
        this._currentVideo.Caption = this.VideoCaptionBox.Text.Trim();
        this._currentVideo.UserDate = selectedDate.Date;
        this._currentVideo.Time = this.GetSelectedVideoTime();
        this._currentVideo.Category = this.GetSelectedVideoCategory();
        this._currentVideo.SubCategory = this.GetValidVideoSubCategoryFor(this._currentVideo.Category, this.VideoSubCategoryBox.Text);

        this._vm.VideoMetadataManager.SaveVideo(this._currentVideo);
        this.LoadVideoMetadataEditor(this._currentVideo);
        this.UpdateVideoDetailsStrip(this._currentVideo);
        this.Render();

        return true;
    }

    /// <summary>
    /// The title falls back to the file name. The meta line always starts with the date, then adds
    /// time and category parts only when set, separated by three spaces, e.g. "Date Recorded: ...
    /// Time: 2:05 PM   Category: Trips / Beach".
    /// </summary>
    private void UpdateVideoDetailsStrip(MediaItem video)
    {
        this.VideoDetailsStrip.Visibility = System.Windows.Visibility.Visible;
        this.VideoDetailsTitle.Text = string.IsNullOrWhiteSpace(video.Title) ? video.FileName : video.Title;

        var meta = $"Date Recorded: {video.DisplayDate:MM/dd/yyyy}";
        if (!string.IsNullOrWhiteSpace(video.Time))
        {
            meta += "   Time: " + video.Time;
        }

        var categoryText = !string.IsNullOrWhiteSpace(video.Category) ? NormalizeCategory(video.Category) : "";

        if (!string.IsNullOrWhiteSpace(video.SubCategory))
        {
            categoryText += " / " + NormalizeCategory(video.SubCategory);
        }

        if (!string.IsNullOrWhiteSpace(categoryText))
        {
            meta += "   Category: " + categoryText;
        }

        this.VideoDetailsMeta.Text = meta;
        this.VideoDetailsCaption.Text = string.IsNullOrWhiteSpace(video.Caption) ? "" : video.Caption;
        this.VideoDetailsCaption.Visibility = string.IsNullOrWhiteSpace(video.Caption) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Stops at the first difference. Title and caption compare trimmed text case-sensitively. The
    /// stored time is normalized before comparing it with the picker text. Category and subcategory
    /// ignore case. A missing date counts as a change, so closing prompts to save, and that save
    /// then asks for a date.
    /// </summary>
    private bool HasVideoMetadataChanges()
    {
        if (_currentVideo == null)
        {
            return false;
        }

        if (!string.Equals(this._currentVideo.Title ?? "", this.VideoTitleBox.Text.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        if (!string.Equals(this._currentVideo.Caption ?? "", this.VideoCaptionBox.Text.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        if (!string.Equals(NormalizeDisplayTime(this._currentVideo.Time), this.GetSelectedVideoTime(), StringComparison.Ordinal))
        {
            return true;
        }

        if (!string.Equals(this._currentVideo.Category ?? "", this.GetSelectedVideoCategory(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(this._currentVideo.SubCategory ?? "", this.GetValidVideoSubCategoryFor(this.GetSelectedVideoCategory(), this.VideoSubCategoryBox.Text), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!this.TryGetSelectedVideoDate(out var selectedDate))
        {
            return true;
        }

        return this._currentVideo.DisplayDate.Date != selectedDate.Date;
    }

    /// <summary>
    /// Repeats the checks of HasVideoMetadataChanges but collects one line per difference, showing
    /// old and new values, with categories passed through DisplayCategory. The lines are joined
    /// with newlines for the CloseOptions prompt. A missing date adds a line asking for one.
    /// </summary>
    private string GetVideoMetadataChangeSummary()
    {
        if (_currentVideo == null)
        {
            return "";
        }

        var changes = new List<string>();
        var newTitle = this.VideoTitleBox.Text.Trim();
        var newCaption = this.VideoCaptionBox.Text.Trim();
        var newTime = this.GetSelectedVideoTime();
        var newCategory = this.GetSelectedVideoCategory();
        var newSubCategory = this.GetValidVideoSubCategoryFor(newCategory, this.VideoSubCategoryBox.Text);

        if (!string.Equals(this._currentVideo.Title ?? "", newTitle, StringComparison.Ordinal))
        {
            changes.Add($"Video Name: \"{_currentVideo.Title}\" to \"{newTitle}\"");
        }

        if (!string.Equals(this._currentVideo.Caption ?? "", newCaption, StringComparison.Ordinal))
        {
            changes.Add($"Caption: \"{_currentVideo.Caption}\" to \"{newCaption}\"");
        }

        if (!string.Equals(NormalizeDisplayTime(this._currentVideo.Time), newTime, StringComparison.Ordinal))
        {
            changes.Add($"Time: \"{NormalizeDisplayTime(_currentVideo.Time)}\" to \"{newTime}\"");
        }

        if (!string.Equals(this._currentVideo.Category ?? "", newCategory, StringComparison.OrdinalIgnoreCase))
        {
            changes.Add($"Category: \"{DisplayCategory(_currentVideo.Category)}\" to \"{DisplayCategory(newCategory)}\"");
        }

        if (!string.Equals(this._currentVideo.SubCategory ?? "", newSubCategory, StringComparison.OrdinalIgnoreCase))
        {
            changes.Add($"Sub-Category: \"{_currentVideo.SubCategory}\" to \"{newSubCategory}\"");
        }

        if (!this.TryGetSelectedVideoDate(out var newDate))
        {
            changes.Add("Date Recorded: choose a date before saving");
        }
        else if (_currentVideo.DisplayDate.Date != newDate.Date)
        {
            changes.Add($"Date Recorded: {_currentVideo.DisplayDate:MM/dd/yyyy} to {newDate:MM/dd/yyyy}");
        }

        return string.Join(Environment.NewLine, changes);
    }
}
