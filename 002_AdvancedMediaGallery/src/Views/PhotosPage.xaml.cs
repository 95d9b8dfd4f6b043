/*
 * Shows the library's photos as a paged grid of animated tiles and lets the user filter them by
 * category, sub-category and GPS or manual location. Every filter lives in instance fields that
 * the Photos property combines on each Render, which rebuilds the current page from scratch. The
 * location overlay groups photos on a worker thread by reading GPS metadata from the files, shows
 * the groups at once, then fills in place names through throttled reverse-geocoding requests.
 * Resolved names go into a static JSON-backed cache shared by all instances, so later groupings
 * show them without a network call. Choosing a row stores its key as the location filter and
 * closes the overlay.
 */
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace AdvancedMediaGallery.Views;

public partial class PhotosPage : UserControl, ISearchRefreshable
{
    private const string AllPhotos = "All Photos";
    private const string NoCategory = "No Category";
    private const string AllSubCategories = "All Sub-Categories";
    private const int MaxConcurrentLocationLookups = 10;
    /// <summary>
    /// Static name cache, loaded lazily from disk by LoadLocationNameCache and read or written only
    /// while LocationNameCacheLock is held, because grouping reads it on a worker thread.
    /// </summary>
    private static Dictionary<string, string>? _locationNameCache;
    /// <summary>
    /// The cache file sits beside the executable, so every page instance and every run share one
    /// set of resolved names.
    /// </summary>
    private static readonly string LocationNameCachePath = Path.Combine(AppContext.BaseDirectory, "photo-location-cache.json");
    private static readonly HttpClient LocationHttpClient = CreateLocationHttpClient();
    /// <summary>
    /// Starts with MaxConcurrentLocationLookups permits, so at most that many reverse-geocoding
    /// requests are in flight at once, however many rows ask.
    /// </summary>
    private static readonly SemaphoreSlim LocationLookupThrottle = new(MaxConcurrentLocationLookups, MaxConcurrentLocationLookups);
    private static readonly object LocationNameCacheLock = new();
    private readonly MainViewModel _vm;
    private string _selectedCategory = NoCategory;
    private string _selectedSubCategory = NoCategory;
    /// <summary>
    /// An empty key means no location filter is applied, and Render hides the filter text and its
    /// clear button.
    /// </summary>
    private string _activeLocationKey = "";
    private string _activeLocationLabel = "";
    private List<PhotoLocationRow> _locationRows = [];
    /// <summary>
    /// Keyed by path, modification ticks and size, so a file that changes on disk is read again
    /// instead of reusing a stale location.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PhotoLocation> _photoLocationCache = new(StringComparer.OrdinalIgnoreCase);
    private int _page;
    /// <summary>
    /// Page saved by CaptureSearchState and restored by ClearSearch, so ending a search returns to
    /// where the user was.
    /// </summary>
    private int _preSearchPage;
    /// <summary>
    /// Row shown in the preview pane, and how many of its photos are shown; both are reset by
    /// ClearPhotoLocationPreview.
    /// </summary>
    private PhotoLocationRow? _selectedLocationPreviewRow;
    private int _selectedLocationPreviewCount;
    private bool _loadingMoreLocationPreviewImages;
    /// <summary>
    /// Recomputed on every read from the view model's filtered library. A blank category means all
    /// photos, and NoCategory keeps only photos whose category is missing from the configured list.
    /// The sub-category and location filters then apply on top of that.
    /// </summary>
    private List<MediaItem> Photos => _vm.FilteredLibrary
        .Cast<MediaItem>()
        .Where(i => i.MediaType == MediaType.Photo)
        .Where(i => _selectedCategory == NoCategory
            ? !HasValidCategory(i)
            : string.IsNullOrWhiteSpace(_selectedCategory) || string.Equals(NormalizeCategory(i.Category), _selectedCategory, StringComparison.OrdinalIgnoreCase))
        .Where(i => ShouldShowForSubCategory(i))
        .Where(i => string.IsNullOrWhiteSpace(_activeLocationKey) || string.Equals(GetCachedPhotoLocation(i).Key, _activeLocationKey, StringComparison.OrdinalIgnoreCase))
        .ToList();

    public PhotosPage(MainViewModel vm)
    {
        // _vm is assigned only after InitializeComponent, which is why the selection handlers
        // check it for null.
        InitializeComponent();
        _vm = vm;
        // Runs on every Loaded, so the filters are rebuilt from the current config each time the
        // page is shown.
        Loaded += (_, _) =>
        {
            LoadCategoryFilter();
            Render();
        };
    }

    private void LoadCategoryFilter()
    {
        // A blank _selectedCategory stands for All Photos, so it is mapped back to that entry
        // before the combo box is reselected.
        var selected = string.IsNullOrWhiteSpace(_selectedCategory) ? AllPhotos : _selectedCategory;
        var categories = new List<string> { AllPhotos, NoCategory };
        // Config categories are blanks-dropped, normalized, de-duplicated case-insensitively and
        // sorted, then placed after the two fixed entries.
        categories.AddRange(_vm.Config.PhotoCategories
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(NormalizeCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c));
        CategoryFilter.ItemsSource = categories;
        // If the previous category is no longer configured, the filter falls back to NoCategory.
        // Setting SelectedItem fires CategoryFilter_SelectionChanged, which resets the
        // sub-category and the page.
        CategoryFilter.SelectedItem = categories.Contains(selected, StringComparer.OrdinalIgnoreCase) ? selected : NoCategory;
        LoadSubCategoryFilter();
    }

    private void Render()
    {
        PhotoItems.Items.Clear();
        var photos = Photos;
        EmptyText.Visibility = photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Page size is at least 1, which avoids a divide by zero. For example, 1203 photos at 50
        // per page gives ceil(24.06) = 25 pages.
        var size = Math.Max(1, _vm.Config.PhotosPageSize);
        var pages = Math.Max(1, (int)Math.Ceiling(photos.Count / (double)size));
        // The clamp keeps _page valid after filters shrink the list or NextPage_Click steps past
        // the end; with no photos there is still one empty page 0.
        _page = Math.Clamp(_page, 0, pages - 1);
        PageText.Text = $"Page {_page + 1} of {pages} ({photos.Count} photos)";
        LocationFilterText.Text = string.IsNullOrWhiteSpace(_activeLocationKey) ? "" : $"Showing: {_activeLocationLabel}";
        LocationFilterText.Visibility = string.IsNullOrWhiteSpace(_activeLocationKey) ? Visibility.Collapsed : Visibility.Visible;
        ClearLocationFilterButton.Visibility = string.IsNullOrWhiteSpace(_activeLocationKey) ? Visibility.Collapsed : Visibility.Visible;
        // Only the current page's slice is turned into tiles, so tile construction and thumbnail
        // loading stay bounded by the page size.
        foreach (var photo in photos.Skip(_page * size).Take(size))
        {
            var image = new Image
            {
                Width = 190,
                Height = 130,
                Stretch = Stretch.UniformToFill,
                Source = _vm.ThumbnailService.LoadPhotoThumbnail(photo, 220)
            };
            // Rounded clip on the image itself, matching the 7 px frame corners, so the picture
            // does not draw square corners over the frame.
            image.Clip = new RectangleGeometry(new Rect(0, 0, 190, 130), 7, 7);
            var shimmer = CreatePhotoShimmer();
            var imageHost = new Grid { Width = 190, Height = 130, ClipToBounds = true };
            imageHost.Children.Add(image);
            // The shimmer is added after the image so it draws on top of it, and the host's
            // ClipToBounds hides it while it sweeps outside the tile.
            imageHost.Children.Add(shimmer);
            var imageFrame = new Border
            {
                Width = 190,
                Height = 130,
                CornerRadius = new CornerRadius(7),
                ClipToBounds = true,
                Background = ThemeResourceHelper.Brush("ContentGlassBrush", Color.FromArgb(210, 221, 228, 238)),
                Child = imageHost
            };
            // Caption, or the file name if the caption is blank, cut to 15 characters, then the
            // date, then the normalized category and " / sub-category" when present.
            var title = new TextBlock
            {
                Text = $"{TruncateTileText(string.IsNullOrWhiteSpace(photo.Caption) ? photo.FileName : photo.Caption)}{Environment.NewLine}{photo.DisplayDate:MMM d, yyyy}{(string.IsNullOrWhiteSpace(photo.Category) ? "" : Environment.NewLine + NormalizeCategory(photo.Category))}{(string.IsNullOrWhiteSpace(photo.SubCategory) ? "" : " / " + NormalizeCategory(photo.SubCategory))}",
                TextWrapping = TextWrapping.Wrap,
                Width = 190,
                Foreground = ThemeResourceHelper.Brush("TextBrush", Colors.White),
                FontSize = 12,
                TextAlignment = TextAlignment.Center
            };
            var tileContent = new StackPanel { Width = 190 };
            tileContent.Children.Add(imageFrame);
            tileContent.Children.Add(title);
            var tile = new Border
            {
                Width = 218,
                Margin = new Thickness(6),
                Padding = new Thickness(7),
                Background = ThemeResourceHelper.Brush("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                BorderBrush = ThemeResourceHelper.Brush("BorderBrush", Color.FromRgb(36, 42, 52)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                Child = tileContent
            };
            tile.Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 10,
                ShadowDepth = 2,
                Opacity = 0.24
            };
            tile.MouseLeftButtonUp += (_, _) =>
            {
                // The viewer gets the full filtered list, not just this page, plus this photo's
                // index in it, so it can move across pages.
                var viewer = new PhotoViewerWindow(Photos, Photos.IndexOf(photo), _vm)
                {
                    Owner = Window.GetWindow(this)
                };
                // Re-renders when the viewer closes so the grid reflects the library as it is
                // then.
                viewer.Closed += (_, _) => Render();
                viewer.Show();
            };
            tile.MouseEnter += (_, _) => AnimatePhotoHover(tile, shimmer, true);
            tile.MouseLeave += (_, _) => AnimatePhotoHover(tile, shimmer, false);
            PhotoItems.Items.Add(tile);
        }
    }

    /// <summary>
    /// A 70 × 160 strip with a transparent-white-transparent horizontal gradient. It starts
    /// invisible and 90 px left of the image, so it is hidden until a hover sweeps it across.
    /// </summary>
    private static Border CreatePhotoShimmer()
    {
        return new Border
        {
            Width = 70,
            Height = 160,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransform = new TranslateTransform(-90, -15),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                    new GradientStop(Color.FromArgb(80, 255, 255, 255), 0.5),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                ]
            }
        };
    }

    /// <summary>
    /// Every part animates over 150 ms toward the hover or resting values: scale 1.035 or 1.0, the
    /// hover or panel colour, and shadow opacity 0.45 or 0.24 with blur 18 or 10.
    /// </summary>
    private static void AnimatePhotoHover(Border tile, Border shimmer, bool entering)
    {
        if (tile.RenderTransform is ScaleTransform scale)
        {
            var target = entering ? 1.035 : 1.0;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(150)));
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(150)));
        }

        if (tile.Background is SolidColorBrush backdrop)
        {
            backdrop.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
                entering
                    ? ThemeResourceHelper.Color("ControlHoverBrush", Color.FromArgb(236, 38, 44, 55))
                    : ThemeResourceHelper.Color("PanelAltBrush", Color.FromArgb(224, 20, 23, 32)),
                TimeSpan.FromMilliseconds(150)));
        }

        if (tile.Effect is DropShadowEffect shadow)
        {
            shadow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(entering ? 0.45 : 0.24, TimeSpan.FromMilliseconds(150)));
            shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(entering ? 18 : 10, TimeSpan.FromMilliseconds(150)));
        }

        // Leaving only undoes the scale, colour and shadow; the shimmer runs only on entering.
        if (!entering)
        {
            return;
        }

        // Each hover restarts the sweep from X = -90 to 230 over 520 ms. The opacity fade from
        // 0.38 to 0 starts 110 ms later and takes 620 ms, so the strip fades out as it passes.
        shimmer.Opacity = 0.38;
        if (shimmer.RenderTransform is TranslateTransform translate)
        {
            translate.X = -90;
            translate.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(230, TimeSpan.FromMilliseconds(520)));
        }

        shimmer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(620))
        {
            BeginTime = TimeSpan.FromMilliseconds(110)
        });
    }

    /// <summary>
    /// Called before a search changes the filtered library, so ClearSearch can return to this page.
    /// </summary>
    public void CaptureSearchState() => _preSearchPage = _page;

    public void RefreshSearch(bool resetPage)
    {
        if (resetPage) _page = 0;
        Render();
    }

    public void ClearSearch()
    {
        _page = _preSearchPage;
        Render();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // Prev stops at page 0, while Next increments with no upper bound because Render clamps
        // _page to the last page.
        if (_page > 0) _page--;
        await RenderWithWaitAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        _page++;
        await RenderWithWaitAsync();
    }

    private async Task RenderWithWaitAsync()
    {
        // Only large result sets show the busy overlay; smaller ones render with no visible wait.
        var showWait = Photos.Count > 500;
        if (showWait)
        {
            BusyOverlay.Visibility = Visibility.Visible;
            // Awaiting an empty Background-priority call yields to the dispatcher, so the overlay
            // is drawn before the blocking Render begins.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }

        try
        {
            ResetGalleryScrollNow();
            Render();
            await ScrollGalleryToTopAsync();
        }
        finally
        {
            if (showWait)
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Runs the reset at Render, Background and ApplicationIdle priority in turn, reapplying the
    /// top scroll position after each stage of layout that follows the new tiles.
    /// </summary>
    private async Task ScrollGalleryToTopAsync()
    {
        await Dispatcher.InvokeAsync(ResetGalleryScrollNow, System.Windows.Threading.DispatcherPriority.Render);
        await Dispatcher.InvokeAsync(ResetGalleryScrollNow, System.Windows.Threading.DispatcherPriority.Background);
        await Dispatcher.InvokeAsync(ResetGalleryScrollNow, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void ResetGalleryScrollNow()
    {
        // Several scroll calls plus bringing the first tile, or the list's top corner, into view,
        // followed by forced layout, so the offset sticks even while the item panel is still being
        // measured.
        PhotoScroller.ScrollToHome();
        PhotoScroller.ScrollToTop();
        PhotoScroller.ScrollToVerticalOffset(0);
        if (PhotoItems.Items.Count > 0 && PhotoItems.ItemContainerGenerator.ContainerFromIndex(0) is FrameworkElement firstTile)
        {
            firstTile.BringIntoView();
        }
        else
        {
            PhotoItems.BringIntoView(new Rect(0, 0, 1, 1));
        }
        PhotoItems.UpdateLayout();
        PhotoScroller.UpdateLayout();
    }

    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null || CategoryFilter.SelectedItem == null) return;
        var selected = CategoryFilter.SelectedItem.ToString() ?? AllPhotos;
        // All Photos is stored as an empty string, which the Photos property treats as no category
        // filter.
        _selectedCategory = selected.Equals(AllPhotos, StringComparison.OrdinalIgnoreCase) ? "" : selected;
        // A new category starts at NoCategory for its sub-category, so only its photos without a
        // valid sub-category show until the user picks one.
        _selectedSubCategory = NoCategory;
        LoadSubCategoryFilter();
        _page = 0;
        Render();
    }

    private void SubCategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null || SubCategoryFilter.SelectedItem == null) return;
        _selectedSubCategory = SubCategoryFilter.SelectedItem.ToString() ?? AllSubCategories;
        _page = 0;
        Render();
    }

    private async void ListPhotosByLocation_Click(object sender, RoutedEventArgs e)
    {
        // Resets the overlay and clears both lists before the slow grouping, so stale rows from an
        // earlier opening are not shown.
        PhotoLocationOverlay.Visibility = Visibility.Visible;
        PhotoLocationLoadingOverlay.Visibility = Visibility.Visible;
        PhotoLocationSearchBox.Text = "";
        PhotoLocationNetworkErrorText.Visibility = Visibility.Collapsed;
        PhotoLocationNetworkErrorText.Text = "";
        PhotoLocationList.ItemsSource = null;
        PhotoLocationPreview.ItemsSource = null;
        // Yields once so the loading overlay is drawn before the photo list is collected and the
        // worker starts.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

        // Takes every photo in the filtered library, ignoring the category and location filters,
        // so the overlay lists all locations available under the current search.
        var photos = _vm.FilteredLibrary
            .Cast<MediaItem>()
            .Where(i => i.MediaType == MediaType.Photo)
            .ToList();
        // Grouping reads files for GPS on a worker thread. It uses the instance-level
        // _photoLocationCache, which is concurrent so a re-render on the UI thread may read it
        // meanwhile, and the static name cache, which takes its lock.
        _locationRows = await Task.Run(() => BuildPhotoLocationRows(photos));
        try
        {
            PhotoLocationList.ItemsSource = _locationRows;
            // Selecting the first row fires PhotoLocationList_SelectionChanged, which fills the
            // preview straight away.
            PhotoLocationList.SelectedIndex = _locationRows.Count > 0 ? 0 : -1;
            PhotoLocationSearchBox.Focus();
            // The loading overlay is hidden before names are looked up, so the list can be used
            // while resolved names arrive row by row.
            PhotoLocationLoadingOverlay.Visibility = Visibility.Collapsed;
            await ResolvePhotoLocationNamesAsync();
        }
        finally
        {
            PhotoLocationLoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Groups photos by location key; the first photo in each group supplies the label and
    /// coordinates. The display name comes from the name cache when a name is stored, and
    /// IsResolved records that, so those rows skip the network. Rows are ordered with the
    /// no-location group last (false sorts before true), then newest photo first, then by name.
    /// </summary>
    private List<PhotoLocationRow> BuildPhotoLocationRows(List<MediaItem> photos)
    {
        return photos
            .GroupBy(photo => GetCachedPhotoLocation(photo).Key, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                var location = GetCachedPhotoLocation(group.First());
                var sortedPhotos = group.OrderByDescending(photo => photo.DisplayDate).ThenBy(photo => photo.DisplayTitle, StringComparer.OrdinalIgnoreCase).ToList();
                var cachedName = GetCachedLocationName(location.Key);
                return new PhotoLocationRow(
                    location.Key,
                    string.IsNullOrWhiteSpace(cachedName) ? location.Label : cachedName,
                    location.Latitude,
                    location.Longitude,
                    BuildLocationDetail(sortedPhotos),
                    sortedPhotos)
                {
                    IsResolved = !string.IsNullOrWhiteSpace(cachedName)
                };
            })
            .OrderBy(row => row.Key == PhotoLocation.NoLocationKey)
            .ThenByDescending(row => row.LatestDate)
            .ThenBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds text such as "1,234 photos - " followed by one date when all photos fall on the same
    /// day, or a first-to-last range otherwise. The count uses the current culture's group
    /// separator.
    /// </summary>
    private static string BuildLocationDetail(List<MediaItem> photos)
    {
        if (photos.Count == 0)
        {
            return "0 photos";
        }

        var dates = photos.Select(photo => photo.DisplayDate).ToList();
        var min = dates.Min();
        var max = dates.Max();
        var dateText = min.Date == max.Date
            ? min.ToString("MMM d, yyyy")
            : $"{min:MMM d, yyyy} - {max:MMM d, yyyy}";
        return $"{photos.Count:n0} photos - {dateText}";
    }

    private void PhotoLocationSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Ignored while the overlay is hidden, so text changes at other times do not rebuild the
        // list.
        if (PhotoLocationOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        var query = PhotoLocationSearchBox.Text.Trim();
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _locationRows
            : _locationRows.Where(row => row.Matches(query)).ToList();
        PhotoLocationList.ItemsSource = filtered;
        // The preview is cleared before the new first row is selected, so it never keeps paging
        // through a row that the filter removed.
        ClearPhotoLocationPreview();
        PhotoLocationList.SelectedIndex = filtered.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Looks up names only for rows with coordinates that are not yet named, and returns at once
    /// when there are none.
    /// </summary>
    private async Task ResolvePhotoLocationNamesAsync()
    {
        var lookupRows = _locationRows
            .Where(row => row.HasCoordinates && !row.IsResolved)
            .ToList();

        if (lookupRows.Count == 0)
        {
            return;
        }

        var resolved = 0;
        var attempted = lookupRows.Count;
        // Starts every lookup at once; the semaphore inside ReverseGeocodeAsync limits how many
        // actually run. The WhenAny loop then counts successes as each task finishes.
        var lookupTasks = lookupRows.Select(row => ResolvePhotoLocationRowAsync(row)).ToList();
        while (lookupTasks.Count > 0)
        {
            var completed = await Task.WhenAny(lookupTasks);
            lookupTasks.Remove(completed);
            if (await completed)
            {
                resolved++;
            }
        }

        // Counts rows named from the cache as well as from this run. The network message appears
        // only when no row with coordinates has a name and every lookup in this run failed.
        var resolvedNames = _locationRows.Count(row => row.HasCoordinates && row.IsResolved);
        if (resolvedNames > 0)
        {
            PhotoLocationNetworkErrorText.Text = "";
            PhotoLocationNetworkErrorText.Visibility = Visibility.Collapsed;
        }
        else if (attempted > 0 && resolved == 0)
        {
            PhotoLocationNetworkErrorText.Text = "Can not retrieve location data due to a network issue or location service limit.";
            PhotoLocationNetworkErrorText.Visibility = Visibility.Visible;
        }
        // Rebuilds the list under the current search text, so rows named during the lookups can
        // now match the query.
        RefreshPhotoLocationRowsForSearch();
    }

    private async Task<bool> ResolvePhotoLocationRowAsync(PhotoLocationRow row)
    {
        // A closed overlay makes the lookup return false without sending a request.
        if (PhotoLocationOverlay.Visibility != Visibility.Visible)
        {
            return false;
        }

        try
        {
            // Only rows with both coordinates reach this call, because the caller filters on
            // HasCoordinates.
            var resolvedName = await ReverseGeocodeAsync(row.Latitude!.Value, row.Longitude!.Value);
            if (!string.IsNullOrWhiteSpace(resolvedName))
            {
                // Setting DisplayName raises change notifications for it and DisplayLabel, so the
                // bound list updates without being rebuilt. The name is also saved to the shared
                // cache.
                row.DisplayName = resolvedName;
                row.IsResolved = true;
                SaveCachedLocationName(row.Key, resolvedName);
                return true;
            }
        }
        catch (Exception ex)
        {
            _vm.Logger.Log($"Photo GPS location lookup failed for {row.Key}.", ex);
        }
        finally
        {
            // Detail is rebuilt whether the lookup succeeds, returns nothing or throws; a failure
            // is logged and yields false.
            row.Detail = BuildLocationDetail(row.Photos);
        }

        return false;
    }

    private void RefreshPhotoLocationRowsForSearch()
    {
        var query = PhotoLocationSearchBox.Text.Trim();
        PhotoLocationList.ItemsSource = string.IsNullOrWhiteSpace(query)
            ? _locationRows
            : _locationRows.Where(row => row.Matches(query)).ToList();
        PhotoLocationList.Items.Refresh();
    }

    /// <summary>
    /// The semaphore is awaited before the request and released in finally, so a failed or
    /// timed-out request still frees its slot.
    /// </summary>
    private static async Task<string> ReverseGeocodeAsync(double latitude, double longitude)
    {
        await LocationLookupThrottle.WaitAsync();
        try
        {
            // Coordinates are formatted with the invariant culture, so the query always uses '.'
            // as the decimal point, whatever the user's locale.
            var url = "https://api.bigdatacloud.net/data/reverse-geocode-client" +
                $"?latitude={latitude.ToString(CultureInfo.InvariantCulture)}" +
                $"&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&localityLanguage=en";
            using var response = await LocationHttpClient.GetAsync(url);
            // A non-success status throws here; ResolvePhotoLocationRowAsync catches and logs it.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync();
            using var document = await JsonDocument.ParseAsync(stream);
            var root = document.RootElement;
            // The name fields are read in order, blanks dropped and duplicates removed
            // case-insensitively, keeping at most three. For example, city "Paris", locality
            // "Paris", region "Île-de-France" and country "France" give "Paris, Île-de-France,
            // France". An empty result counts as unresolved.
            var parts = new[]
            {
                ReadJsonString(root, "city"),
                ReadJsonString(root, "locality"),
                ReadJsonString(root, "principalSubdivision"),
                ReadJsonString(root, "countryName")
            }.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            return parts.Count > 0 ? string.Join(", ", parts) : "";
        }
        finally
        {
            LocationLookupThrottle.Release();
        }
    }

    private static string ReadJsonString(JsonElement element, string property)
    {
        // A missing property or a JSON null both become an empty string, which the caller then
        // drops.
        return element.TryGetProperty(property, out var value) ? value.GetString() ?? "" : "";
    }

    private static HttpClient CreateLocationHttpClient()
    {
        // One shared client for all lookups. Each request gets 8 seconds before it times out and
        // throws.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MelmeDor/1.015.26");
        return client;
    }

    /// <summary>
    /// Returns an empty string when no name is cached; callers treat that as unresolved.
    /// </summary>
    private static string GetCachedLocationName(string key)
    {
        lock (LocationNameCacheLock)
        {
            return LoadLocationNameCache().TryGetValue(key, out var value) ? value : "";
        }
    }

    private static void SaveCachedLocationName(string key, string name)
    {
        // Blank keys or names are never stored. A name identical to the stored one skips the disk
        // write.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name)) return;
        lock (LocationNameCacheLock)
        {
            var cache = LoadLocationNameCache();
            if (cache.TryGetValue(key, out var existing) && string.Equals(existing, name, StringComparison.Ordinal)) return;
            cache[key] = name.Trim();
            try
            {
                // Rewrites the whole cache file on each new name, still inside the lock, so two
                // writers cannot interleave.
                File.WriteAllText(LocationNameCachePath, JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // Cache failures should not block location filtering.
            }
        }
    }

    /// <summary>
    /// Must be called with LocationNameCacheLock held; both callers do. The first call reads the
    /// file, and later calls return the same dictionary.
    /// </summary>
    private static Dictionary<string, string> LoadLocationNameCache()
    {
        if (_locationNameCache is not null) return _locationNameCache;
        try
        {
            _locationNameCache = File.Exists(LocationNameCachePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(LocationNameCachePath)) ?? []
                : [];
            // Copied into a case-insensitive dictionary, because the deserialized one compares
            // keys case-sensitively; manual-location keys are lowercase, for example.
            _locationNameCache = new Dictionary<string, string>(_locationNameCache, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // An unreadable or malformed file leaves an empty cache, so grouping carries on with
            // GPS labels.
            _locationNameCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        return _locationNameCache;
    }

    private void PhotoLocationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PhotoLocationList.SelectedItem is not PhotoLocationRow row)
        {
            ClearPhotoLocationPreview();
            return;
        }
        _selectedLocationPreviewRow = row;
        // The preview starts with up to 50 photos; scrolling adds 50 more at a time. For example,
        // a row of 130 photos shows 50, then 100, then 130.
        _selectedLocationPreviewCount = Math.Min(50, row.Photos.Count);
        RenderPhotoLocationPreview();
        PhotoLocationPreviewScroller.ScrollToTop();
    }

    /// <summary>
    /// Re-sorts the photos newest first and rebuilds every tile up to the current count on each
    /// call, not only the newly added ones.
    /// </summary>
    private List<PhotoLocationPreviewTile> BuildLocationPreviewTiles(List<MediaItem> photos)
    {
        return photos
            .OrderByDescending(photo => photo.DisplayDate)
            .ThenBy(photo => photo.DisplayTitle, StringComparer.OrdinalIgnoreCase)
            .Take(_selectedLocationPreviewCount)
            .Select(photo => new PhotoLocationPreviewTile(
                _vm.ThumbnailService.LoadPhotoThumbnail(photo, 220)))
            .ToList();
    }

    private async void PhotoLocationPreviewScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_selectedLocationPreviewRow is null)
        {
            return;
        }

        if (_selectedLocationPreviewCount >= _selectedLocationPreviewRow.Photos.Count)
        {
            return;
        }

        // Loads more once the bottom of the viewport is within 220 px of the end of the content.
        var nearBottom = e.ExtentHeight - e.VerticalOffset - e.ViewportHeight <= 220;
        if (!nearBottom)
        {
            return;
        }

        await LoadMorePhotoLocationPreviewImagesAsync();
    }

    private async Task LoadMorePhotoLocationPreviewImagesAsync()
    {
        if (_selectedLocationPreviewRow is null)
        {
            return;
        }

        // ScrollChanged fires repeatedly while scrolling; this flag lets only one load run at a
        // time.
        if (_loadingMoreLocationPreviewImages)
        {
            return;
        }

        _loadingMoreLocationPreviewImages = true;
        PhotoLocationImagesLoadingOverlay.Visibility = Visibility.Visible;
        // Yields so the loading overlay is drawn before thumbnails are loaded on the UI thread.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        try
        {
            // A search typed while waiting above may have cleared the selected row.
            if (_selectedLocationPreviewRow is null) return;
            _selectedLocationPreviewCount = Math.Min(_selectedLocationPreviewCount + 50, _selectedLocationPreviewRow.Photos.Count);
            RenderPhotoLocationPreview();
            // Yields again so the new tiles get laid out before the overlay is hidden.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            _loadingMoreLocationPreviewImages = false;
            PhotoLocationImagesLoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void RenderPhotoLocationPreview()
    {
        PhotoLocationPreview.ItemsSource = _selectedLocationPreviewRow is null
            ? null
            : BuildLocationPreviewTiles(_selectedLocationPreviewRow.Photos);
    }

    private void ClearPhotoLocationPreview()
    {
        _selectedLocationPreviewRow = null;
        _selectedLocationPreviewCount = 0;
        // Clearing the flag here lets a load start for the next row even if an earlier load was
        // cut short.
        _loadingMoreLocationPreviewImages = false;
        PhotoLocationPreview.ItemsSource = null;
        PhotoLocationImagesLoadingOverlay.Visibility = Visibility.Collapsed;
    }

    private void PhotoLocationList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ApplySelectedPhotoLocation();
    }

    private void ApplyPhotoLocation_Click(object sender, RoutedEventArgs e)
    {
        ApplySelectedPhotoLocation();
    }

    /// <summary>
    /// Stores the row's key and name as the page filter. Photos then keeps only photos whose
    /// location key matches case-insensitively, and the grid returns to page 0.
    /// </summary>
    private void ApplySelectedPhotoLocation()
    {
        if (PhotoLocationList.SelectedItem is not PhotoLocationRow row)
        {
            return;
        }

        _activeLocationKey = row.Key;
        _activeLocationLabel = row.DisplayName;
        _page = 0;
        PhotoLocationOverlay.Visibility = Visibility.Collapsed;
        Render();
    }

    private void ClosePhotoLocationOverlay_Click(object sender, RoutedEventArgs e)
    {
        // Closing without applying leaves the current location filter unchanged.
        PhotoLocationOverlay.Visibility = Visibility.Collapsed;
    }

    private void ClearLocationFilter_Click(object sender, RoutedEventArgs e)
    {
        _activeLocationKey = "";
        _activeLocationLabel = "";
        _page = 0;
        Render();
    }

    private void LoadSubCategoryFilter()
    {
        var subCategories = GetSelectedSubCategories();
        // The sub-category filter is shown only when a specific configured category is chosen and
        // config lists sub-categories for it; otherwise the selection falls back to NoCategory.
        var visible = !string.IsNullOrWhiteSpace(_selectedCategory) && _selectedCategory != NoCategory && subCategories.Count > 0;
        SubCategoryLabel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SubCategoryFilter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            _selectedSubCategory = NoCategory;
            return;
        }
        var options = new List<string> { NoCategory, AllSubCategories };
        options.AddRange(subCategories);
        SubCategoryFilter.ItemsSource = options;
        // Keeps the previous sub-category when it is still offered; setting SelectedItem fires
        // SubCategoryFilter_SelectionChanged, which re-renders.
        SubCategoryFilter.SelectedItem = options.Contains(_selectedSubCategory, StringComparer.OrdinalIgnoreCase) ? _selectedSubCategory : NoCategory;
    }

    private List<string> GetSelectedSubCategories()
    {
        // Looks up the selected category's entry case-insensitively; a null list becomes empty.
        // Entries are blanks-dropped, normalized, de-duplicated and sorted, as the categories are.
        return string.IsNullOrWhiteSpace(_selectedCategory) || _selectedCategory == NoCategory
            ? []
            : (_vm.Config.PhotoSubCategories
                .FirstOrDefault(p => string.Equals(p.Key, _selectedCategory, StringComparison.OrdinalIgnoreCase)).Value ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(NormalizeCategory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();
    }

    /// <summary>
    /// With a category chosen, the photo must have a configured category. With no sub-categories
    /// configured it then passes. All Sub-Categories keeps photos with a configured sub-category,
    /// NoCategory keeps those without one, and any other choice must match exactly after
    /// normalization.
    /// </summary>
    private bool ShouldShowForSubCategory(MediaItem item)
    {
        if (string.IsNullOrWhiteSpace(_selectedCategory) || _selectedCategory == NoCategory)
        {
            return true;
        }

        if (!HasValidCategory(item)) return false;
        var subCategories = GetSelectedSubCategories();
        if (subCategories.Count == 0)
        {
            return true;
        }
        if (_selectedSubCategory == AllSubCategories)
        {
            return HasValidSubCategory(item, subCategories);
        }

        if (_selectedSubCategory == NoCategory)
        {
            return !HasValidSubCategory(item, subCategories);
        }

        return string.Equals(NormalizeCategory(item.SubCategory), _selectedSubCategory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A category counts only if, after normalization, it is non-empty and equal to one in the
    /// configured list.
    /// </summary>
    private bool HasValidCategory(MediaItem item)
    {
        var category = NormalizeCategory(item.Category);
        return !string.IsNullOrWhiteSpace(category)
               && _vm.Config.PhotoCategories.Any(c => string.Equals(NormalizeCategory(c), category, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasValidSubCategory(MediaItem item, List<string> validSubCategories)
    {
        var subCategory = NormalizeCategory(item.SubCategory);
        return !string.IsNullOrWhiteSpace(subCategory)
            && validSubCategories.Any(s => string.Equals(s, subCategory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims, then upper-cases the first letter and lower-cases the rest, so "  beach TRIP "
    /// becomes "Beach trip". This is why config values and photo values compare equal despite
    /// differences in case or spacing.
    /// </summary>
    private static string NormalizeCategory(string category)
    {
        category = category.Trim();
        if (category.Length == 0) return "";
        return char.ToUpperInvariant(category[0]) + category[1..].ToLowerInvariant();
    }

    private static string TruncateTileText(string text)
    {
        text = text.Trim();
        // For example, "holiday_photo_sunset.jpg" (24 characters) becomes "holiday_photo_s...".
        return text.Length <= 15 ? text : text[..15] + "...";
    }

    private PhotoLocation GetCachedPhotoLocation(MediaItem photo)
    {
        // A manual location overrides GPS. Its key is lowercased, so "Paris" and "paris " fall in
        // one group, and the label keeps the trimmed text as written.
        if (!string.IsNullOrWhiteSpace(photo.ManualLocation))
        {
            var manual = photo.ManualLocation.Trim();
            return new PhotoLocation("manual:" + manual.ToLowerInvariant(), manual);
        }

        var key = $"{photo.FilePath}|{photo.DateModified.Ticks}|{photo.FileSize}";
        if (_photoLocationCache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Files without a usable location are cached too, as None, so they are not reopened on
        // every Render.
        var location = ReadPhotoLocation(photo);
        _photoLocationCache[key] = location;
        return location;
    }

    private static PhotoLocation ReadPhotoLocation(MediaItem photo)
    {
        try
        {
            using var stream = File.OpenRead(photo.FilePath);
            // DelayCreation avoids decoding pixels just to read metadata, and OnLoad lets the
            // stream be disposed right after.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
            if (frame.Metadata is not BitmapMetadata metadata)
            {
                return PhotoLocation.None;
            }

            var latRef = ReadMetadataString(metadata, "/app1/ifd/gps/{ushort=1}");
            var lat = ReadGpsCoordinate(metadata, "/app1/ifd/gps/{ushort=2}");
            var lonRef = ReadMetadataString(metadata, "/app1/ifd/gps/{ushort=3}");
            var lon = ReadGpsCoordinate(metadata, "/app1/ifd/gps/{ushort=4}");
            // Both coordinates must decode; a missing reference alone is allowed and ApplyGpsRef
            // then treats the value as positive.
            if (!lat.HasValue || !lon.HasValue)
            {
                return PhotoLocation.None;
            }

            var signedLat = ApplyGpsRef(lat.Value, latRef);
            var signedLon = ApplyGpsRef(lon.Value, lonRef);
            // A fix within 0.0005 of 0,0 in both axes is treated as no location.
            if (Math.Abs(signedLat) < 0.0005 && Math.Abs(signedLon) < 0.0005)
            {
                return PhotoLocation.None;
            }

            // Rounding to three decimals makes nearby shots share one group and key. For example,
            // 51.50735, -0.12776 becomes key "51.508,-0.128".
            var roundedLat = Math.Round(signedLat, 3);
            var roundedLon = Math.Round(signedLon, 3);
            var key = $"{roundedLat:0.000},{roundedLon:0.000}";
            var label = $"GPS {roundedLat:0.000}, {roundedLon:0.000}";
            return new PhotoLocation(key, label, roundedLat, roundedLon);
        }
        catch
        {
            return PhotoLocation.None;
        }
    }

    private static string ReadMetadataString(BitmapMetadata metadata, string query)
    {
        try
        {
            return metadata.GetQuery(query)?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static double? ReadGpsCoordinate(BitmapMetadata metadata, string query)
    {
        try
        {
            var value = metadata.GetQuery(query);
            // WIC may return three packed 64-bit rationals or six 32-bit values as
            // numerator/denominator pairs. Any other shape gives null.
            if (value is ulong[] rationals && rationals.Length >= 3)
            {
                return DecodeGpsRationals(rationals);
            }

            if (value is uint[] uintValues && uintValues.Length >= 6)
            {
                return DecodeGpsRationals(uintValues);
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    private static double DecodeGpsRationals(ulong[] values)
    {
        var degrees = DecodeRational(values[0]);
        var minutes = DecodeRational(values[1]);
        var seconds = DecodeRational(values[2]);
        // Degrees, minutes and seconds combine as d + m/60 + s/3600.
        return degrees + (minutes / 60.0) + (seconds / 3600.0);
    }

    private static double DecodeGpsRationals(uint[] values)
    {
        // Pairs are numerator then denominator. For example, [51, 1, 30, 1, 0, 1] gives 51 + 30/60
        // + 0 = 51.5.
        var degrees = DecodeRational(values[0], values[1]);
        var minutes = DecodeRational(values[2], values[3]);
        var seconds = DecodeRational(values[4], values[5]);
        return degrees + (minutes / 60.0) + (seconds / 3600.0);
    }

    /// <summary>
    /// Packed form of a rational: numerator and denominator sit in the two 32-bit halves, but which
    /// half is which is not assumed. A 1 in one half with a larger value in the other is read as a
    /// whole number over 1, so 0x0000000100000033 gives 51 whichever half holds the 1. Otherwise
    /// low over high wins (WIC keeps the numerator in the low half), falling back to high over low,
    /// and 0 when both halves are 0.
    /// </summary>
    private static double DecodeRational(ulong value)
    {
        var high = value >> 32;
        var low = value & 0xffffffffUL;
        if (high == 0 && low == 0)
        {
            return 0;
        }

        var highOverLow = low == 0 ? 0 : (double)high / low;
        var lowOverHigh = high == 0 ? 0 : (double)low / high;
        if (high == 1 && low > 1)
        {
            return lowOverHigh;
        }
        if (low == 1 && high > 1)
        {
            return highOverLow;
        }

        return lowOverHigh > 0 ? lowOverHigh : (highOverLow > 0 ? highOverLow : 0);
    }

    private static double DecodeRational(uint numerator, uint denominator)
    {
        // A zero denominator yields 0 instead of infinity or NaN.
        return denominator == 0 ? 0 : (double)numerator / denominator;
    }

    private static double ApplyGpsRef(double value, string reference)
    {
        // "S" or "W" in any case makes the value negative; anything else, including an empty
        // reference, makes it positive. For example, 33.86 with "S" gives -33.86.
        return reference.Equals("S", StringComparison.OrdinalIgnoreCase) ||
            reference.Equals("W", StringComparison.OrdinalIgnoreCase) ? -Math.Abs(value) : Math.Abs(value);
    }

    /// <summary>
    /// Grouping key plus label. Coordinates are present only for GPS locations; manual locations
    /// and None carry none.
    /// </summary>
    private sealed record PhotoLocation(string Key, string Label, double? Latitude = null, double? Longitude = null)
    {
        public const string NoLocationKey = "__NO_PHOTO_LOCATION__";
        /// <summary>
        /// Shared sentinel for photos without a location; BuildPhotoLocationRows sorts its key
        /// last.
        /// </summary>
        public static PhotoLocation None { get; } = new(NoLocationKey, "No Photo Location");
    }

    /// <summary>
    /// One group in the location list. DisplayName and Detail raise change notifications because
    /// lookups update them after the row is already bound; IsResolved does not notify.
    /// </summary>
    private sealed class PhotoLocationRow(string key, string displayName, double? latitude, double? longitude, string detail, List<MediaItem> photos) : System.ComponentModel.INotifyPropertyChanged
    {
        private string _displayName = displayName;
        private string _detail = detail;
        public string Key { get; } = key;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        public string DisplayName
        {
            get => _displayName;
            set
            {
                if (_displayName == value) return;
                _displayName = value;
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }
        public string Detail
        {
            get => _detail;
            set
            {
                if (_detail == value) return;
                _detail = value;
                OnPropertyChanged(nameof(Detail));
            }
        }
        public double? Latitude { get; } = latitude;
        public double? Longitude { get; } = longitude;
        public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;
        public bool IsResolved { get; set; }
        public List<MediaItem> Photos { get; } = photos;
        /// <summary>
        /// Newest photo date in the group, used to order rows; an empty group sorts as the oldest.
        /// </summary>
        public DateTime LatestDate => Photos.Count == 0 ? DateTime.MinValue : Photos.Max(photo => photo.DisplayDate);
        public string DisplayLabel => $"{DisplayName} ({Photos.Count:n0})";
        /// <summary>
        /// A query matches on the name, the detail text, or any photo's title or file name, so
        /// searching for a file finds its location.
        /// </summary>
        public bool Matches(string query)
        {
            return Contains(DisplayName, query) ||
                Contains(Detail, query) ||
                Photos.Any(photo => Contains(photo.DisplayTitle, query) || Contains(photo.FileName, query));
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Holds one preview thumbnail for the preview list.
    /// </summary>
    private sealed record PhotoLocationPreviewTile(System.Windows.Media.Imaging.BitmapSource Thumbnail);

    private static bool Contains(string value, string query)
    {
        // A blank value never matches; otherwise it is a case-insensitive substring test.
        return !string.IsNullOrWhiteSpace(value) &&
            value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }
}
