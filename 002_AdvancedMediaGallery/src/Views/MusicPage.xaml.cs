/*
 * A WPF page that lists the music tracks from the view model's search-filtered library, shows them
 * one page at a time, and can narrow them to a single album or folder. Render does the central
 * work: it rebuilds the track list, applies the active group filter, clamps the page, binds only
 * the current page, and keeps the whole list for the player's queue. The group overlay builds rows
 * from the same search-filtered tracks and narrows them by typed text; applying a row sets the
 * active group fields and re-renders. The search hooks save the page before a search and restore
 * it when the search is cleared. Deletion goes through a confirmation overlay that holds the
 * chosen track until the user confirms or cancels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class MusicPage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// _page is zero-based and may go past the last page, because Render clamps it to the valid
    /// range before it is used.
    /// </summary>
    private readonly MainViewModel _vm; private int _page; private List<MediaItem> _filteredTracks = new();
    /// <summary>
    /// Holds the track from DeleteTrack_Click until ConfirmDeleteTrack_Click or
    /// CancelDeleteTrack_Click clears it.
    /// </summary>
    private MediaItem? _pendingDeleteTrack;
    private MusicGroupMode _activeGroupMode = MusicGroupMode.None;
    /// <summary>
    /// An album key from GetAlbumGroupKey or a folder path, compared ignoring case; it is empty
    /// while no group is active.
    /// </summary>
    private string _activeGroupKey = "";
    private string _activeGroupLabel = "";
    /// <summary>
    /// The overlay keeps its own mode and rows, so opening it and closing it without applying
    /// leaves the active filter unchanged.
    /// </summary>
    private MusicGroupMode _overlayGroupMode = MusicGroupMode.None;
    /// <summary>
    /// The unfiltered row list; the overlay's search box always filters from this list rather than
    /// from the currently shown rows.
    /// </summary>
    private List<MusicGroupRow> _overlayGroups = new();
    private int _preSearchPage;

    public MusicPage(MainViewModel vm){InitializeComponent();_vm=vm;Render();}
    private void Render()
    {
        DeleteMusicPanel.Visibility = _vm.Config.EnableFileDeletion ? Visibility.Visible : Visibility.Collapsed;
        DeleteSelectedTrackButton.IsEnabled = MusicList.SelectedItem is MediaItem && _vm.Config.EnableFileDeletion;
        var tracks = ApplyActiveGroupFilter(GetSearchFilteredMusicTracks());
        // pageSize is at least 1, so a zero or negative setting cannot divide by zero. For
        // example, 45 tracks at 20 per page gives 3 pages, and a _page of 5 is clamped to 2. With
        // no tracks there is still 1 page and _page becomes 0.
        int pageSize=Math.Max(1,_vm.Config.MusicPageSize); int pages=Math.Max(1,(int)Math.Ceiling(tracks.Count/(double)pageSize)); _page=Math.Clamp(_page,0,pages-1);
        var groupText = _activeGroupMode == MusicGroupMode.None ? "" : $" - {_activeGroupLabel}";
        PageText.Text=$"Page {_page+1} of {pages} ({tracks.Count} tracks{groupText})";
        // _filteredTracks keeps the whole filtered list, not just this page, so playback queues
        // every matching track across pages.
        EmptyText.Visibility=tracks.Count==0?Visibility.Visible:Visibility.Collapsed; _filteredTracks=tracks;
        // For example, _page 2 with pageSize 20 skips 40 tracks and shows at most 20.
        MusicList.ItemsSource=tracks.Skip(_page*pageSize).Take(pageSize).ToList();
        GroupFilterText.Text = _activeGroupMode == MusicGroupMode.None ? "" : $"Showing: {_activeGroupLabel}";
        GroupFilterText.Visibility = _activeGroupMode == MusicGroupMode.None ? Visibility.Collapsed : Visibility.Visible;
        ClearGroupFilterButton.Visibility = _activeGroupMode == MusicGroupMode.None ? Visibility.Collapsed : Visibility.Visible;
    }
    public void CaptureSearchState() => _preSearchPage = _page;
    public void RefreshSearch(bool resetPage)
    {
        // With resetPage false the page is kept, and Render clamps it if the new results are
        // shorter.
        if (resetPage) _page = 0;
        Render();
    }
    public void ClearSearch()
    {
        _page = _preSearchPage;
        Render();
    }
    /// <summary>
    /// When the filtered list is empty, the queue falls back to every music item in the library.
    /// SetQueue runs before Play, so playback starts inside the new queue.
    /// </summary>
    private void MusicList_MouseDoubleClick(object sender,MouseButtonEventArgs e){if(MusicList.SelectedItem is MediaItem item){_vm.MusicPlayer.SetQueue(_filteredTracks.Count>0?_filteredTracks:_vm.Library.Where(i=>i.MediaType==MediaType.Music),item);_vm.MusicPlayer.Play(item);}}
    private void MusicList_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        DeleteSelectedTrackButton.IsEnabled = MusicList.SelectedItem is MediaItem && _vm.Config.EnableFileDeletion;
        // While music is playing, selecting a row does not load it, so the current track keeps
        // playing.
        if(_vm.MusicPlayer.IsPlaying) return;
        if(MusicList.SelectedItem is MediaItem item) _vm.MusicPlayer.Load(item,_filteredTracks.Count>0?_filteredTracks:_vm.Library.Where(i=>i.MediaType==MediaType.Music));
    }
    /// <summary>
    /// Reads the view model's already search-filtered view, so both the list and the group overlay
    /// respect the current search.
    /// </summary>
    private List<MediaItem> GetSearchFilteredMusicTracks() => _vm.FilteredLibrary.Cast<MediaItem>().Where(i => i.MediaType == MediaType.Music).ToList();

    private List<MediaItem> ApplyActiveGroupFilter(List<MediaItem> tracks)
    {
        // Album and folder filters re-sort by track number and then by title. With no group
        // active, the tracks keep the order they have in FilteredLibrary.
        return _activeGroupMode switch
        {
            MusicGroupMode.Album => tracks.Where(track => string.Equals(GetAlbumGroupKey(track), _activeGroupKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(MusicTrackOrderKey)
                .ThenBy(track => track.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            MusicGroupMode.Folder => tracks.Where(track => string.Equals(track.Folder ?? "", _activeGroupKey, StringComparison.OrdinalIgnoreCase))
                .OrderBy(MusicTrackOrderKey)
                .ThenBy(track => track.DisplayTitle, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            _ => tracks
        };
    }
    private void ListMusicByAlbum_Click(object sender,RoutedEventArgs e) => OpenMusicGroupOverlay(MusicGroupMode.Album);
    private void ListMusicByFolder_Click(object sender,RoutedEventArgs e) => OpenMusicGroupOverlay(MusicGroupMode.Folder);

    private void OpenMusicGroupOverlay(MusicGroupMode mode)
    {
        _overlayGroupMode = mode;
        MusicGroupOverlayTitle.Text = mode == MusicGroupMode.Album ? "Albums" : "Folders";
        MusicGroupSearchBox.Text = "";
        _overlayGroups = BuildMusicGroups(mode, GetSearchFilteredMusicTracks());
        MusicGroupList.ItemsSource = _overlayGroups;
        MusicGroupPreview.ItemsSource = null;
        MusicGroupList.SelectedIndex = _overlayGroups.Count > 0 ? 0 : -1;
        MusicGroupOverlay.Visibility = Visibility.Visible;
        MusicGroupSearchBox.Focus();
    }

    /// <summary>
    /// Album rows group by a trimmed, case-insensitive key, so "Hits" and "hits " merge, and the
    /// displayed name comes from the group's first track. Blank albums share one sentinel key shown
    /// as "No Album". Folder rows show only the last path segment, and a blank folder is shown as
    /// "No Folder". Both kinds of row are sorted by display name.
    /// </summary>
    private static List<MusicGroupRow> BuildMusicGroups(MusicGroupMode mode, List<MediaItem> tracks)
    {
        if (mode == MusicGroupMode.Album)
        {
            return tracks
                .GroupBy(GetAlbumGroupKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => new MusicGroupRow(group.Key, GetAlbumGroupName(group.First()), BuildAlbumGroupDetail(group), SortTracksByTrackNumber(group).ToList()))
                .OrderBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        return tracks
            .GroupBy(track => track.Folder ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(group => new MusicGroupRow(
                group.Key,
                string.IsNullOrWhiteSpace(group.Key) ? "No Folder" : Path.GetFileName(group.Key),
                group.Key,
                SortTracksByTrackNumber(group).ToList()))
            .OrderBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IOrderedEnumerable<MediaItem> SortTracksByTrackNumber(IEnumerable<MediaItem> tracks) =>
        tracks.OrderBy(MusicTrackOrderKey).ThenBy(track => track.DisplayTitle, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A track number of 0 counts as missing and sorts last. For example, tracks numbered 3, 0 and
    /// 1 come out as 1, 3, 0.
    /// </summary>
    private static uint MusicTrackOrderKey(MediaItem track) => track.TrackNumber == 0 ? uint.MaxValue : track.TrackNumber;

    /// <summary>
    /// Lists at most three distinct non-blank artists, so the detail reads like "A, B, C - 12
    /// songs" even when the album has more artists.
    /// </summary>
    private static string BuildAlbumGroupDetail(IGrouping<string, MediaItem> group)
    {
        var artists = group.Select(track => track.DisplayArtist)
            .Where(artist => !string.IsNullOrWhiteSpace(artist))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
        var artistText = artists.Count == 0 ? "Unknown artist" : string.Join(", ", artists);
        return $"{artistText} - {group.Count()} songs";
    }

    private void MusicGroupList_SelectionChanged(object sender,SelectionChangedEventArgs e)
    {
        MusicGroupPreview.ItemsSource = (MusicGroupList.SelectedItem as MusicGroupRow)?.Tracks;
    }

    private void MusicGroupSearchBox_TextChanged(object sender,TextChangedEventArgs e)
    {
        // Clearing the box in OpenMusicGroupOverlay fires this handler before the overlay is made
        // visible, so that pass returns early and the rows bound by the open call stay in place.
        if (MusicGroupOverlay.Visibility != Visibility.Visible) return;
        var query = MusicGroupSearchBox.Text.Trim();
        // A blank query shows every row. Otherwise a row matches on its name, its detail, or any
        // of its tracks' title, artist, album or folder.
        var filtered = string.IsNullOrWhiteSpace(query)
            ? _overlayGroups
            : _overlayGroups.Where(group => group.Matches(query)).ToList();
        MusicGroupList.ItemsSource = filtered;
        MusicGroupPreview.ItemsSource = null;
        // The first visible row is selected again, and MusicGroupList_SelectionChanged fills the
        // preview from it.
        MusicGroupList.SelectedIndex = filtered.Count > 0 ? 0 : -1;
    }

    private void MusicGroupList_MouseDoubleClick(object sender,MouseButtonEventArgs e) => ApplySelectedMusicGroup();
    private void ApplyMusicGroup_Click(object sender,RoutedEventArgs e) => ApplySelectedMusicGroup();

    private void ApplySelectedMusicGroup()
    {
        if (MusicGroupList.SelectedItem is not MusicGroupRow selected) return;
        // Copies the overlay's mode into the active state, and ApplyActiveGroupFilter then matches
        // tracks against Key. Key is the album key or the folder path, not the display name.
        _activeGroupMode = _overlayGroupMode;
        _activeGroupKey = selected.Key;
        _activeGroupLabel = selected.DisplayName;
        _page = 0;
        MusicGroupOverlay.Visibility = Visibility.Collapsed;
        Render();
    }

    private void CloseMusicGroupOverlay_Click(object sender,RoutedEventArgs e) => MusicGroupOverlay.Visibility = Visibility.Collapsed;

    private void ClearGroupFilter_Click(object sender,RoutedEventArgs e)
    {
        _activeGroupMode = MusicGroupMode.None;
        _activeGroupKey = "";
        _activeGroupLabel = "";
        _page = 0;
        Render();
    }

    /// <summary>
    /// Trimming makes the album key match the key BuildMusicGroups grouped on, so applying an album
    /// row finds the same tracks it listed.
    /// </summary>
    private static string GetAlbumGroupKey(MediaItem item) => string.IsNullOrWhiteSpace(item.Album) ? "__NO_ALBUM__" : item.Album!.Trim();

    private static string GetAlbumGroupName(MediaItem item) => string.IsNullOrWhiteSpace(item.Album) ? "No Album" : item.Album!.Trim();

    private sealed class MusicGroupRow
    {
        public MusicGroupRow(string key, string displayName, string detail, List<MediaItem> tracks)
        {
            Key = key;
            DisplayName = displayName;
            Detail = detail;
            Tracks = tracks;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string Detail { get; }
        public List<MediaItem> Tracks { get; }
        public string DisplayLabel => $"{DisplayName} ({Tracks.Count})";

        public bool Matches(string query) =>
            Contains(DisplayName, query) ||
            Contains(Detail, query) ||
            Tracks.Any(track => Contains(track.DisplayTitle, query) || Contains(track.DisplayArtist, query) ||
                                Contains(track.Album, query) || Contains(track.Folder, query));

        /// <summary>
        /// A null or blank field never matches, even when the query is also short.
        /// </summary>
        private static bool Contains(string? value, string query) =>
            !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private enum MusicGroupMode { None, Album, Folder }
    /// <summary>
    /// PrevPage stops at page 0. NextPage increments without a limit, and Render pulls the page
    /// back to the last one.
    /// </summary>
    private async void PrevPage_Click(object sender,RoutedEventArgs e){if(_page>0)_page--;Render();await ScrollMusicToTopAsync();}
    private async void NextPage_Click(object sender,RoutedEventArgs e){_page++;Render();await ScrollMusicToTopAsync();}
    /// <summary>
    /// Runs the same reset once at each of three dispatcher priorities, so it repeats after the
    /// layout and rendering work queued by the new ItemsSource has run.
    /// </summary>
    private async Task ScrollMusicToTopAsync()
    {
        await Dispatcher.InvokeAsync(ResetMusicScrollNow, System.Windows.Threading.DispatcherPriority.Loaded);
        await Dispatcher.InvokeAsync(ResetMusicScrollNow, System.Windows.Threading.DispatcherPriority.Render);
        await Dispatcher.InvokeAsync(ResetMusicScrollNow, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    private void ResetMusicScrollNow()
    {
        if (MusicList.Items.Count > 0) MusicList.ScrollIntoView(MusicList.Items[0]);
        // Forces a layout pass, so the scroll position is applied immediately rather than on a
        // later pass.
        MusicList.UpdateLayout();
    }

    private void DeleteTrack_Click(object sender, RoutedEventArgs e)
    {
        // The deletion setting is checked again here, not just when the panel is shown.
        if (!_vm.Config.EnableFileDeletion) return;
        if (MusicList.SelectedItem is not MediaItem item) return;
        _pendingDeleteTrack = item;
        DeleteConfirmFileName.Text = item.FileName;
        DeleteConfirmOverlay.Visibility = Visibility.Visible;
    }

    private void CancelDeleteTrack_Click(object sender, RoutedEventArgs e)
    {
        _pendingDeleteTrack = null;
        DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
    }

    private void ConfirmDeleteTrack_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingDeleteTrack == null) return;
        var item = _pendingDeleteTrack;
        // The pending track is cleared before the delete runs, so a second confirm click returns
        // at the null check above. On failure the message is shown and the list is left as it was;
        // on success Render rebuilds the list from FilteredLibrary.
        _pendingDeleteTrack = null;
        DeleteConfirmOverlay.Visibility = Visibility.Collapsed;
        if (!_vm.DeleteMediaFile(item, out var msg))
        {
            OverlayDialog.Show(this, msg, "Delete failed");
            return;
        }
        Render();
    }
}
