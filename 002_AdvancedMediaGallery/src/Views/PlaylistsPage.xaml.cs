/*
 * Code-behind for a page that lists playlists and the tracks of the selected one, letting the user
 * create, delete, play or cast playlists and remove or move tracks. The playlist list and the
 * move-target box both show the view model's shared Playlists collection. Each edit changes that
 * collection or a playlist's TrackPaths, saves the whole collection through PlaylistManager, and
 * then calls RefreshPlaylists to re-sort and RefreshTracks to rebuild the track rows. Stored paths
 * are matched to music items in the library without regard to case, so a path with no match still
 * appears by its file name but is skipped when playing.
 */
using System.Windows;
using System.Windows.Controls;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class PlaylistsPage : UserControl
{
    private readonly MainViewModel _vm;

    public PlaylistsPage(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // Both controls show the same collection, so re-sorting it in place reorders both at once.
        // The refresh at construction makes the first display alphabetical.
        PlaylistList.ItemsSource = _vm.Playlists;
        MovePlaylistBox.ItemsSource = _vm.Playlists;
        RefreshPlaylists();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // In demo mode only one playlist may exist, so a second create shows a dialog and returns
        // before anything is added or saved.
        if (_vm.IsDemoMode && _vm.Playlists.Count >= 1)
        {
            OverlayDialog.Show(this, "Please purchase MelmeDor Pro to unlock all features. Visit https://www.store.example to purchase.", "MelmeDor");
            return;
        }

        // A blank or whitespace-only name becomes "New Playlist". Names are not checked for
        // duplicates.
        var playlist = new Playlist { Name = string.IsNullOrWhiteSpace(PlaylistName.Text) ? "New Playlist" : PlaylistName.Text };
        _vm.Playlists.Add(playlist);
        _vm.PlaylistManager.Save(_vm.Playlists);
        RefreshPlaylists();
        // Selecting the new playlist after the re-sort raises SelectionChanged, which rebuilds the
        // track list for it.
        PlaylistList.SelectedItem = _vm.Playlists.FirstOrDefault(p => p == playlist);
    }
    private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshTracks();
    }

    private async void PlayPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is Playlist playlist)
        {
            await PlayPlaylist(playlist);
        }
        // Marking the routed event handled stops it from bubbling further up the element tree.
        e.Handled = true;
    }

    private async void PlayPlaylist_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is Playlist playlist)
        {
            await PlayPlaylist(playlist);
        }
        e.Handled = true;
    }

    private async void CastPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is Playlist playlist)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow)
            {
                await mainWindow.StartCastingPlaylistAsync(playlist);
            }
            e.Handled = true;
        }
    }
    private void DeletePlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not Playlist playlist)
        {
            return;
        }

        var confirmed = OverlayDialog.Confirm(this, $"Are you sure you want to delete playlist '{playlist.Name}'?{Environment.NewLine}{Environment.NewLine}This will remove the playlist and all tracks saved inside it.", "Delete Playlist?");

        if (!confirmed)
        {
            return;
        }

        _vm.Playlists.Remove(playlist);
        _vm.PlaylistManager.Save(_vm.Playlists);
        if (PlaylistList.SelectedItem == playlist)
        {
            // This clears the rows that belonged to the deleted playlist, so they are not left on
            // screen.
            TrackList.ItemsSource = null;
        }
        RefreshPlaylists();
        e.Handled = true;
    }

    private void RemoveTrack_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is Playlist playlist && TrackList.SelectedItem is PlaylistTrackRow track)
        {
            // RemoveAll drops every entry equal to the path without regard to case, not just the
            // first one.
            playlist.TrackPaths.RemoveAll(path => string.Equals(path, track.Path, StringComparison.OrdinalIgnoreCase));
            _vm.PlaylistManager.Save(_vm.Playlists);
            RefreshPlaylists();
            RefreshTracks();
        }
    }

    private void MoveTrack_Click(object sender, RoutedEventArgs e)
    {
        if (PlaylistList.SelectedItem is not Playlist sourcePlaylist || TrackList.SelectedItem is not PlaylistTrackRow track)
        {
            return;
        }

        var destinationPlaylist = MovePlaylistBox.SelectedItem as Playlist;
        if (destinationPlaylist == null)
        {
            OverlayDialog.Show(this, "Select the playlist you want to move the song to.", "MelmeDor");
            return;
        }

        if (ReferenceEquals(sourcePlaylist, destinationPlaylist))
        {
            OverlayDialog.Show(this, "That song is already in the selected playlist.", "MelmeDor");
            return;
        }

        // With the demo cap, a destination holding 10 or more paths refuses a new path. If the
        // path is already there, the move still proceeds because it only removes the path from the
        // source.
        if (_vm.IsDemoMode && destinationPlaylist.TrackPaths.Count >= 10 && !destinationPlaylist.TrackPaths.Any(path => string.Equals(path, track.Path, StringComparison.OrdinalIgnoreCase)))
        {
            OverlayDialog.Show(this, "Please purchase MelmeDor Pro to unlock all features. Visit https://www.store.example to purchase.", "MelmeDor");
            return;
        }

        // The path is removed from the source first and added to the destination only if absent,
        // so the destination never gains a duplicate. For example, moving "a.mp3" into a playlist
        // that already holds "A.MP3" just removes it from the source.
        sourcePlaylist.TrackPaths.RemoveAll(path => string.Equals(path, track.Path, StringComparison.OrdinalIgnoreCase));
        if (!destinationPlaylist.TrackPaths.Any(path => string.Equals(path, track.Path, StringComparison.OrdinalIgnoreCase)))
        {
            destinationPlaylist.TrackPaths.Add(track.Path);
        }

        _vm.PlaylistManager.Save(_vm.Playlists);
        RefreshPlaylists();
        RefreshTracks();
    }

    private void RefreshTracks()
    {
        // Each path becomes a row built from the first music item whose FilePath matches it. Rows
        // are sorted by display name, so their order can differ from the stored TrackPaths order.
        // With no playlist selected, the list source is null.
        TrackList.ItemsSource = PlaylistList.SelectedItem is Playlist playlist
            ? playlist.TrackPaths
                .Select(path => new PlaylistTrackRow(path, _vm.Library.FirstOrDefault(item => item.MediaType == MediaType.Music && string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase))))
                .OrderBy(row => row.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : null;
    }

    private void RefreshPlaylists()
    {
        // Clearing the collection loses the selection, so the selected playlist is captured first
        // and restored by reference afterwards.
        var selected = PlaylistList.SelectedItem as Playlist;
        var sorted = _vm.Playlists
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _vm.Playlists.Clear();
        foreach (var playlist in sorted)
        {
            _vm.Playlists.Add(playlist);
        }

        PlaylistList.Items.Refresh();
        MovePlaylistBox.Items.Refresh();
        if (selected != null)
        {
            PlaylistList.SelectedItem = _vm.Playlists.FirstOrDefault(p => p == selected);
        }
    }

    private async Task PlayPlaylist(Playlist playlist)
    {
        // While music casting is active, the playlist goes to the cast. Local playback runs only
        // when casting is inactive or the cast call returns false.
        if (Window.GetWindow(this) is MainWindow mainWindow && mainWindow.IsMusicCastingActive)
        {
            PlaylistList.SelectedItem = playlist;
            if (await mainWindow.PlayPlaylistOnActiveCastAsync(playlist))
            {
                return;
            }
        }

        // The local queue keeps the stored TrackPaths order, not the sorted display order. Paths
        // with no library match are dropped, and the first remaining song starts playing.
        var songs = playlist.TrackPaths
            .Select(path => _vm.Library.FirstOrDefault(item => item.MediaType == MediaType.Music && string.Equals(item.FilePath, path, StringComparison.OrdinalIgnoreCase)))
            .Where(item => item != null)
            .Cast<MediaItem>()
            .ToList();

        if (songs.Count == 0)
        {
            OverlayDialog.Show(this, "This playlist does not have any available songs.", "MelmeDor");
            return;
        }

        PlaylistList.SelectedItem = playlist;
        _vm.MusicPlayer.SetQueue(songs, songs[0]);
        _vm.MusicPlayer.Play(songs[0]);
    }

    /// <summary>
    /// A display row for one track. With no library match, DisplayName falls back to the file name
    /// without extension and the other fields are empty strings; for example, "C:\Music\song.mp3"
    /// shows as "song".
    /// </summary>
    private sealed class PlaylistTrackRow
    {
        public PlaylistTrackRow(string path, MediaItem? track)
        {
            Path = path;
            Artist = track?.DisplayArtist ?? "";
            DisplayName = track?.DisplayTitle ?? System.IO.Path.GetFileNameWithoutExtension(path);
            Duration = track?.DisplayDuration ?? "";
            Album = track?.Album ?? "";
        }

        public string Path { get; }
        public string Artist { get; }
        public string DisplayName { get; }
        public string Duration { get; }
        public string Album { get; }
    }
}
