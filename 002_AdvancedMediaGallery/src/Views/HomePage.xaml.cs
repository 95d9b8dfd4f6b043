/*
 * A home screen that summarizes the view model's filtered library as counts of photos, videos and
 * songs. When search text is present, it swaps the action panel for up to three result sections.
 * RefreshSearch does all the work and is called by the constructor and by ClearSearch. Each call
 * rereads FilteredLibrary and hands each media type to RenderSearchSection with its own formatter.
 * A section lists at most ten rows, while its title and "See all" button report the full match
 * count. The buttons ask the hosting MainWindow to navigate to a page by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class HomePage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// Caps the rows per section; counts shown in titles and buttons are unaffected.
    /// </summary>
    private const int HomeSearchPreviewLimit = 10;
    private readonly MainViewModel _vm;

    public HomePage(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        RefreshSearch(false);
    }

    /// <summary>
    /// Nothing to capture here: each refresh rereads the search text and results from the view
    /// model.
    /// </summary>
    public void CaptureSearchState()
    {
    }

    public void RefreshSearch(bool resetPage)
    {
        // Materialized once, so the three counts and the three sections work from the same
        // snapshot.
        var results = _vm.FilteredLibrary.Cast<MediaItem>().ToList();
        SummaryText.Text = $"{results.Count(i => i.MediaType == MediaType.Photo)} photos, {results.Count(i => i.MediaType == MediaType.Video)} videos, {results.Count(i => i.MediaType == MediaType.Music)} songs";

        // Whitespace-only search text counts as no search.
        var hasSearch = !string.IsNullOrWhiteSpace(_vm.SearchText);
        HomeActionsPanel.Visibility = hasSearch ? Visibility.Collapsed : Visibility.Visible;
        SearchResultsPanel.Visibility = hasSearch ? Visibility.Visible : Visibility.Collapsed;
        // The empty message shows only while searching with zero matches in total.
        EmptyText.Visibility = hasSearch && results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchTitleText.Text = hasSearch ? $"Search results for \"{_vm.SearchText}\"" : "";

        if (!hasSearch)
        {
            PhotoResultsSection.Visibility = Visibility.Collapsed;
            VideoResultsSection.Visibility = Visibility.Collapsed;
            MusicResultsSection.Visibility = Visibility.Collapsed;
            // Lists are cleared so old rows do not linger into the next search.
            PhotoResultsList.Items.Clear();
            VideoResultsList.Items.Clear();
            MusicResultsList.Items.Clear();
            return;
        }

        RenderSearchSection(MediaType.Photo, results, PhotoResultsSection, PhotoResultsTitle, PhotoResultsList, ViewAllPhotosButton, "Photos", FormatPhotoResult);
        RenderSearchSection(MediaType.Video, results, VideoResultsSection, VideoResultsTitle, VideoResultsList, ViewAllVideosButton, "Videos", FormatVideoResult);
        RenderSearchSection(MediaType.Music, results, MusicResultsSection, MusicResultsTitle, MusicResultsList, ViewAllMusicButton, "Music", FormatMusicResult);
    }

    public void ClearSearch()
    {
        RefreshSearch(false);
    }

    private void RenderSearchSection(MediaType mediaType, List<MediaItem> allItems, FrameworkElement section, TextBlock title, ItemsControl list,
        Button viewAllButton, string label, Func<MediaItem, (string Title, string Detail)> formatter)
    {
        var matches = allItems.Where(i => i.MediaType == mediaType).ToList();
        // Only music is re-sorted; photos and videos keep the library order.
        if (mediaType == MediaType.Music)
            matches = SortHomeMusicResults(matches).ToList();

        // A section with no matches is hidden entirely, along with its "See all" button.
        section.Visibility = matches.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        title.Text = $"{label} ({matches.Count})";
        viewAllButton.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, 23 matching videos give the title "Videos (23)", the button "See all 23
        // videos" and ten rows.
        viewAllButton.Content = $"See all {matches.Count} {label.ToLowerInvariant()}";
        list.Items.Clear();

        foreach (var item in matches.Take(HomeSearchPreviewLimit))
        {
            var result = formatter(item);
            list.Items.Add(CreateResultRow(result.Title, result.Detail));
        }
    }

    private static FrameworkElement CreateResultRow(string title, string detail)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = ThemeResource("TextBrush", Colors.White),
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // A blank detail adds no second line, so the row is just the title.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            row.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = ThemeResource("MutedBrush", Color.FromRgb(158, 167, 179)),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        return row;
    }

    private static (string Title, string Detail) FormatPhotoResult(MediaItem item)
    {
        var detail = JoinParts(item.DisplayDate.ToString("MM/dd/yyyy"), item.Category, item.SubCategory, item.Caption);
        return (item.DisplayTitle, detail);
    }

    private static (string Title, string Detail) FormatVideoResult(MediaItem item)
    {
        var detail = JoinParts(item.Category, item.SubCategory, item.Caption, item.DisplayDate.ToString("MM/dd/yyyy"));
        return (item.DisplayTitle, detail);
    }

    private static (string Title, string Detail) FormatMusicResult(MediaItem item)
    {
        // A blank Title falls back to DisplayTitle.
        var title = string.IsNullOrWhiteSpace(item.Title) ? item.DisplayTitle : item.Title!;
        var detail = JoinParts(item.Artist, item.Album, item.DisplayDuration, item.Category);
        return (title, detail);
    }

    /// <summary>
    /// Sorts by artist, then album, then track number, then title, with string keys compared
    /// case-insensitively by ordinal. Track 0 is mapped to uint.MaxValue so unnumbered tracks come
    /// last; for example, tracks 0, 2, 1 order as 1, 2, 0.
    /// </summary>
    private static IOrderedEnumerable<MediaItem> SortHomeMusicResults(IEnumerable<MediaItem> tracks)
    {
        return tracks
            .OrderBy(track => track.DisplayArtist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(track => track.Album, StringComparer.OrdinalIgnoreCase)
            .ThenBy(track => track.TrackNumber == 0 ? uint.MaxValue : track.TrackNumber)
            .ThenBy(track => track.DisplayTitle, StringComparer.OrdinalIgnoreCase);
    }

    private static string JoinParts(params string?[] values)
    {
        // Drops blank parts and trims the rest; for example, (" Rock ", null, "Live") gives "Rock
        // |  Live".
        return string.Join("  |  ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));
    }

    private static Brush ThemeResource(string key, Color fallback)
    {
        // Uses a new solid brush of the fallback color when the key is missing or not a Brush.
        return Application.Current.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Each handler casts the hosting window to MainWindow and passes a page name as a string.
    /// </summary>
    private void OpenPhotos_Click(object sender, RoutedEventArgs e) => ((MainWindow)Window.GetWindow(this)).Navigate("Photos");
    private void OpenVideos_Click(object sender, RoutedEventArgs e) => ((MainWindow)Window.GetWindow(this)).Navigate("Videos");
    private void OpenMusic_Click(object sender, RoutedEventArgs e) => ((MainWindow)Window.GetWindow(this)).Navigate("Music");
    private void OpenSettings_Click(object sender, RoutedEventArgs e) => ((MainWindow)Window.GetWindow(this)).Navigate("Settings");
}
