/*
 * Shows the video items of the media library as a paged grid of thumbnail tiles, filtered by a
 * main Video Library category and, for that category, a sub-category, and starts playback when a
 * tile is clicked. On load the page configures the Windows Media Player host, LibVLC and WebView2
 * back ends, builds the category filters and renders. Filter changes reset the page index and call
 * Render, which pulls its list from FilteredVideos. WebView2 messages, VLC events and the play
 * button all share the _isPlaying flag and the per-backend _usingXxx flags, so each back end's
 * handlers check whether they are the active one before changing shared state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : UserControl, ISearchRefreshable
{
   // Selection, pagination, playback, casting and metadata-form state for the video library page.
    private const string AllVideos = "All Videos";
    private const string NoCategory = "No Category";
    private const string AllSubCategories = "All Sub-Categories";
    private const int MpvStartupFallbackTicks = 5;
    private const string MicrosoftHevcUrl = "https://apps.microsoft.com/detail/9nmzlz57r3t7";
    private const string KLiteCodecUrl = "https://codecguide.com/download_k-lite_codec_pack_mega.htm";
    private readonly MainViewModel _vm;
    /// <summary>
    /// Drives UpdateTime twice a second while it runs.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Its Tick handler stops the timer before refreshing, so each start gives exactly one surface
    /// refresh after the short delay.
    /// </summary>
    private readonly DispatcherTimer _resizeRefreshTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private readonly WmpHost _player = new();
    /// <summary>
    /// Zero-based page index. Render clamps it into range, so callers may set it out of range
    /// safely.
    /// </summary>
    private int _page;
    private int _preSearchPage;
    private MediaItem? _currentVideo;
    private bool _musicWasPlaying;
    private bool _musicAdjustedForVideo;
    private bool _seekLock;
    private bool _seekDragging;
    private bool _resumeAfterSeekDrag;
    private bool _isPlaying;
    private bool _usingMpvPlayer;
    private bool _usingModernPlayer;
    private bool _usingFallbackPlayer;
    private bool _usingVlcPlayer;
    private bool _largePlayer;
    private bool _optionsOpen;
    private bool _codecAlertShown;
    private bool _videoSurfaceRemovedForLayout;
    private MediaItem? _pendingDeleteVideo;
    private bool _deletePromptWasPlaying;
    private bool _castPromptWasPlaying;
    private bool _castingVideo;
    private bool _castPanelOpen;
    private bool _castPanelBusy;
    private bool _switchingCastVideo;
    private bool _castVideoPaused;
    private MediaItem? _pendingCastVideo;
    private List<CastDevice> _castDevices = new();
    private int _openingTicks;
    private double _volumeBeforeMute = .9;
    private LibVLC? _libVlc;
    private LibVLCSharp.Shared.MediaPlayer? _vlcPlayer;
    private Process? _mpvProcess;
    private readonly System.Windows.Forms.Panel _mpvPanel = new() { BackColor = System.Drawing.Color.Black };
    /// <summary>
    /// Holds one slot, so only one holder at a time can use the mpv IPC pipe.
    /// </summary>
    private readonly SemaphoreSlim _mpvIpcLock = new(1, 1);
    private string _mpvIpcPipeName = "";
    private double _mpvDuration;
    private double _mpvPosition;
    private bool _mpvPaused;
    private bool _refreshingMpvState;
    /// <summary>
    /// An empty string means All Videos (see CategoryFilter_SelectionChanged). The initial
    /// NoCategory value makes the first render list only videos without a valid category.
    /// </summary>
    private string _selectedCategory = NoCategory;
    private string _selectedSubCategory = NoCategory;
    private bool _loadingVideoMetadataControls;
    private bool _modernPlayerReady;
    private bool _modernPlayerFailed;
    private double _modernDuration;
    private double _modernPosition;
    private string _videoCastInfoMessage = "";

    // Initializes the time picker and player host, then wires load/unload handlers,
    // the playback and resize timers, and resize handling.
    public VideosPage(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        LoadVideoTimePicker();
        AttachWindowsPlayerHost();
        // Loaded can fire each time the page is shown again. The VLC and WebView2 setup return
        // early once they have succeeded, while the Windows Media Player settings are simply
        // applied again.
        Loaded += (_, _) =>
        {
            ConfigureWindowsMediaPlayer();
            ConfigureVlcPlayer();
            // The task is discarded because ConfigureModernPlayerAsync catches its own exceptions.
            _ = ConfigureModernPlayerAsync();
            LoadCategoryFilter();
            Render();
        };
        // Leaving the page stops any playback, detaches the player host and hides the player.
        Unloaded += (_, _) => StopPlayback(hidePlayer: true);
        _timer.Tick += (_, _) => UpdateTime();
        _resizeRefreshTimer.Tick += async (_, _) =>
        {
            _resizeRefreshTimer.Stop();
            await RefreshVideoSurfaceAfterLayoutChangeAsync();
        };
        SizeChanged += (_, _) => QueueVideoSurfaceResizeRefresh();
    }

    // Configures the embedded Windows Media Player host. Failures are logged and shown in the
    // status text so the rest of the page still appears.
    private void ConfigureWindowsMediaPlayer()
    {
        try
        {
            _player.SetUiMode("none");
            _player.SetStretchToFit(true);
            // Starts the player at the volume slider's current value.
            _player.SetVolume(Volume.Value);
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Windows Media Player could not be initialized.", ex);
            VideoStatusText.Text = "Player unavailable";
        }
    }

    // Initializes the WebView2 player once and caches the result on _modernPlayerReady.
    private async Task ConfigureModernPlayerAsync()
    {
        if (_modernPlayerReady)
        {
            return;
        }

        try
        {
            ModernVideoView.DefaultBackgroundColor = System.Drawing.Color.Black;
            await ModernVideoView.EnsureCoreWebView2Async();
            ModernVideoView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            ModernVideoView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            ModernVideoView.CoreWebView2.WebMessageReceived += ModernVideoView_WebMessageReceived;
            // Set only after every setup step has succeeded. After a failure it stays false, so
            // the next Loaded tries again.
            _modernPlayerReady = true;
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Modern video player could not be initialized.", ex);
            _modernPlayerReady = false;
        }
    }

    // Reads duration, position, and state messages (canplay, playing, time, pause, ended, error)
    // posted by the WebView2 player.
    private void ModernVideoView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            var root = doc.RootElement;
            // A missing type becomes "", which matches no case below, although duration and
            // position are still read. A non-string type makes GetString throw, and the catch
            // handles that.
            var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() ?? "" : "";
            // TryGetDouble throws when the element is not a JSON number, so a non-numeric duration
            // ends message handling in the catch. Example: {"type":"time","position":12.5} sets
            // _modernPosition to 12.5 and clears _modernPlayerFailed.
            if (root.TryGetProperty("duration", out var durationElement)
                && durationElement.TryGetDouble(out var duration)
                && !double.IsNaN(duration))
            {
                _modernDuration = duration;
            }

            if (root.TryGetProperty("position", out var positionElement)
                && positionElement.TryGetDouble(out var position)
                && !double.IsNaN(position))
            {
                _modernPosition = position;
            }

            switch (type)
            {
                case "canplay":
                case "playing":
                case "time":
                    // Any sign of progress clears an earlier error flag.
                    _modernPlayerFailed = false;
                    break;
                case "pause":
                    // Pause and ended messages are ignored unless the WebView2 player is the
                    // active back end, so a stale page cannot reset the state of another player.
                    if (!_usingModernPlayer)
                    {
                        break;
                    }

                    _isPlaying = false;
                    break;
                case "ended":
                    if (!_usingModernPlayer)
                    {
                        break;
                    }

                    _isPlaying = false;
                    PlayButton.Content = "Play";
                    VideoStatusText.Text = "Finished";
                    UpdatePlayerInfoText();
                    RestoreMusic();
                    break;
                case "error":
                    // Recorded even when another back end is active.
                    _modernPlayerFailed = true;
                    break;
            }
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Modern video player message could not be read.", ex);
        }
    }

    // Creates the VLC player once. When VLC reports an error for the current video,
    // playback moves on to the backup player.
    private void ConfigureVlcPlayer()
    {
        if (_vlcPlayer is not null)
        {
            return;
        }

        try
        {
            // Loads the native LibVLC libraries. This must happen before the LibVLC constructor.
            Core.Initialize();
            _libVlc = new LibVLC();
            _vlcPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVlc);
            // VLC raises its events off the UI thread, so each handler marshals onto the
            // dispatcher before touching controls.
            _vlcPlayer.EndReached += (_, _) => Dispatcher.Invoke(() =>
            {
                _isPlaying = false;
                PlayButton.Content = "Play";
                VideoStatusText.Text = "Finished";
                RestoreMusic();
                UpdateTime();
            });
            _vlcPlayer.EncounteredError += (_, _) => Dispatcher.Invoke(() =>
            {
                // Errors from VLC after another back end has taken over are dropped.
                if (_currentVideo is null || !_usingVlcPlayer)
                {
                    return;
                }

                _isPlaying = false;
                PlayButton.Content = "Play";
                VideoStatusText.Text = "Trying backup player...";
                _vm.Logger.Log("VLC player reported an error. Trying WPF backup player next. File: " + _currentVideo?.FilePath);
                TryFallbackPlayer();
            });
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("VLC player could not be initialized.", ex);
            // Clearing both fields lets the next Loaded try initialization again instead of
            // keeping a half-built player.
            _vlcPlayer = null;
            _libVlc = null;
        }
    }

    // Main tile renderer. Each tile shows the thumbnail, or a placeholder when none is available,
    // with a shimmer layer on top.
    private void Render()
    {
        VideoItems.Items.Clear();
        var videos = FilteredVideos();
        EmptyText.Visibility = videos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Guards against a zero or negative configured page size, which would otherwise divide by
        // zero.
        var pageSize = Math.Max(1, _vm.Config.VideosPageSize);
        // Example: 25 videos with a page size of 12 gives ceil(25/12) = 3 pages. A stored _page of
        // 5 clamps to 2, showing "Page 3 of 3 (25 videos)" and one tile (Skip 24, Take 12). An
        // empty list still reports 1 page.
        var totalPages = Math.Max(1, (int)Math.Ceiling(videos.Count / (double)pageSize));
        _page = Math.Clamp(_page, 0, totalPages - 1);
        PageText.Text = $"Page {_page + 1} of {totalPages} ({videos.Count} videos)";
        foreach (var video in videos.Skip(_page * pageSize).Take(pageSize))
        {
            var thumb = CreateVideoThumbnailImage(video);
            var shimmer = CreateVideoShimmer();
            var thumbLayer = new Grid
            {
                Width = 220,
                Height = 135,
                ClipToBounds = true
            };

            if (thumb is null)
            {
                thumbLayer.Children.Add(CreateVideoPlaceholder());
            }
            else
            {
                thumbLayer.Children.Add(thumb);
            }

            // Added after the image, so the shimmer draws on top of it.
            thumbLayer.Children.Add(shimmer);

            var thumbFrame = new Border
            {
                Width = 220,
                Height = 135,
                Background = ThemeResourceHelper.Brush("ContentGlassBrush", Color.FromArgb(210, 221, 228, 238)),
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(7),
                ClipToBounds = true,
                Child = thumbLayer
            };
            // The title's second line shows "Category" or "Category / SubCategory". A sub-category
            // without a category is appended to the title line itself.
            var title = new TextBlock
            {
                Text = video.DisplayTitle
                    + (string.IsNullOrWhiteSpace(video.Category) ? "" : Environment.NewLine + NormalizeCategory(video.Category))
                    + (string.IsNullOrWhiteSpace(video.SubCategory) ? "" : " / " + NormalizeCategory(video.SubCategory)),
                TextWrapping = TextWrapping.Wrap,
                Width = 220,
                Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White)
            };
            var stack = new StackPanel { Width = 220 };
            stack.Children.Add(thumbFrame);
            stack.Children.Add(title);
            // The centred ScaleTransform gives the hover handlers a transform to animate from the
            // tile's centre.
            var item = new Border
            {
                Width = 248,
                Margin = new Thickness(6),
                Padding = new Thickness(6),
                Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(36, 42, 52)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                RenderTransformOrigin = new System.Windows.Point(.5, .5),
                RenderTransform = new ScaleTransform(1, 1),
                Child = stack
            };
            item.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = .24 };
            // Each lambda captures its own loop variable, so every tile plays its own video.
            item.MouseLeftButtonUp += async (_, _) => await PlayVideoAsync(video);
            item.MouseEnter += (_, _) => AnimateVideoHover(item, shimmer, true);
            item.MouseLeave += (_, _) => AnimateVideoHover(item, shimmer, false);
            VideoItems.Items.Add(item);
        }
    }

    // Applies explicit category matching and optional Video Library sub-category filtering.
    private List<MediaItem> FilteredVideos()
    {
        // With NoCategory, only videos whose category is blank or not in the configured list pass.
        // With "" (All Videos), every video passes. Otherwise the normalized category must equal
        // the selection, ignoring case. Sub-category filtering runs after this.
        return _vm.FilteredLibrary
            .Cast<MediaItem>()
            .Where(i => i.MediaType == Models.MediaType.Video)
            .Where(i => _selectedCategory == NoCategory
                ? !HasValidVideoCategory(i)
                : string.IsNullOrWhiteSpace(_selectedCategory) ||
                  string.Equals(NormalizeCategory(i.Category), _selectedCategory, StringComparison.OrdinalIgnoreCase))
            .Where(ShouldShowForVideoSubCategory)
            .ToList();
    }

    // No Category lists videos without a valid video category; All Videos shows every video.
    private void LoadCategoryFilter()
    {
        // Maps the "" that means All Videos back to its list label, so that selection survives the
        // rebuild.
        var previousCategory = string.IsNullOrWhiteSpace(_selectedCategory) ? AllVideos : _selectedCategory;
        var categories = new List<string> { AllVideos, NoCategory };
        categories.AddRange(_vm.Config.VideoCategories
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(NormalizeCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c));

        CategoryFilter.ItemsSource = categories;
        // If the previous selection is no longer configured, the filter falls back to NoCategory.
        // Changing SelectedItem raises CategoryFilter_SelectionChanged, which resets the page and
        // re-renders.
        CategoryFilter.SelectedItem = categories.Contains(previousCategory, StringComparer.OrdinalIgnoreCase) ? previousCategory : NoCategory;
        LoadSubCategoryFilter();
    }

    // Changing the main category returns to page 1 so the user sees the newly filtered list.
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run during InitializeComponent, before the constructor assigns _vm, so
        // that case returns early.
        if (_vm is null || CategoryFilter.SelectedItem is null)
        {
            return;
        }

        var selected = CategoryFilter.SelectedItem.ToString() ?? AllVideos;
        _selectedCategory = selected.Equals(AllVideos, StringComparison.OrdinalIgnoreCase) ? "" : selected;
        // Reset before rebuilding, so a sub-category chosen under the previous parent is not
        // carried over.
        _selectedSubCategory = NoCategory;
        LoadSubCategoryFilter();
        _page = 0;
        Render();
    }

    // Re-render immediately when Video Library sub-category selection changes.
    private void SubCategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm is null || SubCategoryFilter.SelectedItem is null)
        {
            return;
        }

        _selectedSubCategory = SubCategoryFilter.SelectedItem.ToString() ?? AllSubCategories;
        _page = 0;
        Render();
    }

    // Populates the paired sub-category filter from the selected main Video Library category.
    private void LoadSubCategoryFilter()
    {
        var subCategories = GetSelectedVideoSubCategories();
        // The sub-category filter is shown only for a real configured category that has at least
        // one sub-category. When hidden, the selection goes back to NoCategory, and
        // ShouldShowForVideoSubCategory then lets every item in the category through.
        var visible = !string.IsNullOrWhiteSpace(_selectedCategory) && _selectedCategory != NoCategory && subCategories.Count > 0;
        SubCategoryLabel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SubCategoryFilter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            _selectedSubCategory = NoCategory;
            return;
        }
        // NoCategory comes first and is the default whenever the previous sub-category is not in
        // the new list.
        var filter = new List<string> { NoCategory, AllSubCategories };
        filter.AddRange(subCategories);
        SubCategoryFilter.ItemsSource = filter;
        SubCategoryFilter.SelectedItem = filter.Contains(_selectedSubCategory, StringComparer.OrdinalIgnoreCase) ? _selectedSubCategory : NoCategory;
    }

    // Video sub-categories are stored separately per parent Video Library category.
    private List<string> GetSelectedVideoSubCategories()
    {
        if (string.IsNullOrWhiteSpace(_selectedCategory) || _selectedCategory == NoCategory)
        {
            return new List<string>();
        }

        // When no key matches, FirstOrDefault returns a default pair whose Value is null, so the
        // null-conditional chain falls through to an empty list. Keys match the selected category
        // ignoring case.
        return _vm.Config.VideoSubCategories
            .FirstOrDefault(p => string.Equals(p.Key, _selectedCategory, StringComparison.OrdinalIgnoreCase)).Value
            ?.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(NormalizeCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList() ?? new List<string>();
    }

    // Applies the sub-category filter within the selected Video Library category.
    private bool ShouldShowForVideoSubCategory(MediaItem item)
    {
        if (string.IsNullOrWhiteSpace(_selectedCategory) || _selectedCategory == NoCategory)
        {
            return true;
        }

        // Items whose category is not in the configured list are excluded even when the name
        // matched in FilteredVideos.
        if (!HasValidVideoCategory(item))
        {
            return false;
        }

        var validSubCategories = GetSelectedVideoSubCategories();
        if (validSubCategories.Count == 0)
        {
            // A category with no configured sub-categories shows all of its items.
            return true;
        }
        // Example for category "Travel" with sub-categories Beach and City: AllSubCategories keeps
        // items tagged Beach or City, NoCategory keeps items with a blank or unlisted
        // sub-category, and "Beach" keeps only Beach items.
        if (_selectedSubCategory == AllSubCategories)
        {
            return HasValidVideoSubCategory(item, validSubCategories);
        }
        if (_selectedSubCategory == NoCategory)
        {
            return !HasValidVideoSubCategory(item, validSubCategories);
        }
        return string.Equals(NormalizeCategory(item.SubCategory), _selectedSubCategory, StringComparison.OrdinalIgnoreCase);
    }

    private bool HasValidVideoCategory(MediaItem item)
    {
        // A category counts as valid only when it is non-blank after normalization and equals a
        // normalized configured category, ignoring case.
        var category = NormalizeCategory(item.Category);
        return !string.IsNullOrWhiteSpace(category) &&
               _vm.Config.VideoCategories.Any(c => string.Equals(NormalizeCategory(c), category, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasValidVideoSubCategory(MediaItem item, List<string> validSubCategories)
    {
        // Compared against an already normalized list, so only the item's value needs normalizing
        // here.
        var subCategory = NormalizeCategory(item.SubCategory);
        return !string.IsNullOrWhiteSpace(subCategory) &&
               validSubCategories.Any(s => string.Equals(s, subCategory, StringComparison.OrdinalIgnoreCase));
    }

    // Returns null when no thumbnail is available so the caller can show a placeholder.
    private System.Windows.Controls.Image? CreateVideoThumbnailImage(MediaItem video)
    {
        var thumbnail = _vm.ThumbnailService.LoadVideoThumbnail(video, 260);
        if (thumbnail is null)
        {
            return null;
        }

        var image = new System.Windows.Controls.Image
        {
            Width = 220,
            Height = 135,
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Source = thumbnail
        };
        // The rounded clip matches the frame's 7-pixel corner radius, so the image does not poke
        // out at the corners.
        image.Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 220, 135), 7, 7);
        return image;
    }
}
