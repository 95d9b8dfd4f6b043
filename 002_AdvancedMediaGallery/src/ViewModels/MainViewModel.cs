/*
 * Holds the gallery's shared state for the views. It builds every service around one logger, loads
 * settings and playlists when constructed, and exposes the media library through a filtered,
 * sorted collection view. The library is filled either from the on-disk cache through
 * EnsureCachedLibraryLoaded or by a fresh ScanAsync. Both paths apply photo and video metadata,
 * cap items per type when not activated, rebuild the music queue and re-apply the sort. Deleting a
 * file updates the disk, the library, the metadata stores, the playlists and the cache in turn.
 */
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;

namespace AdvancedMediaGallery.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    public const string PurchaseUrl = "https://www.purchase-portal.example";
    public const string ProRequiredMessage = "Please purchase MelmeDor Pro to unlock all features. Visit https://www.purchase-portal.example to purchase.";
    public const string DemoExpiredMessage = "Your MelmeDor demo period has ended. Please purchase MelmeDor Pro or enter your license to continue. Visit https://www.purchase-portal.example to purchase.";
    /// <summary>
    /// Cap applied to each MediaType separately in demo mode, by the scanner and again by
    /// ApplyDemoLimit; for example, 70 photos and 30 videos keep 50 photos and 30 videos.
    /// </summary>
    public const int DemoMediaLimitPerType = 50;
    public const int DemoPlaylistLimit = 1;
    public const int DemoPlaylistTrackLimit = 10;
    public ObservableCollection<MediaItem> Library { get; } = new();
    public ObservableCollection<Playlist> Playlists { get; } = new();
    public ConfigManager ConfigManager { get; }
    public MediaScanner Scanner { get; }
    public LibraryCacheManager LibraryCacheManager { get; }
    public MusicPlayerService MusicPlayer { get; }
    public PlaylistManager PlaylistManager { get; }
    public ThumbnailService ThumbnailService { get; }
    public AlbumCoverService AlbumCoverService { get; } = new();
    public PhotoMetadataManager PhotoMetadataManager { get; }
    public VideoMetadataManager VideoMetadataManager { get; }
    public ErrorLogger Logger { get; } = new();
    public CastService CastService { get; }
    public BackupManager BackupManager { get; }
    public DuplicateFileScanner DuplicateFileScanner { get; }
    public VideoConversionService VideoConversionService { get; }
    public ActivationService ActivationService { get; }
    /// <summary>
    /// Default view over Library, so its filter and sort change what bound controls show while
    /// Library keeps its insertion order.
    /// </summary>
    public ICollectionView FilteredLibrary { get; }

    AppConfig _config = new();
    string _searchText = "";
    MediaType? _filterType;
    string _scanStatus = "Ready";
    string _sortBy = "Name";
    bool _sortAscending = true;
    /// <summary>
    /// Makes the cache load into Library happen once; ReloadSavedData resets it to allow another
    /// load.
    /// </summary>
    bool _cachedLibraryLoaded;

    public MainViewModel()
    {
        ConfigManager = new ConfigManager(Logger);
        Scanner = new MediaScanner(Logger);
        LibraryCacheManager = new LibraryCacheManager(Logger);
        MusicPlayer = new MusicPlayerService(Logger);
        PlaylistManager = new PlaylistManager(Logger);
        // Passed as a delegate rather than a value, so the service reads the current Config,
        // including one replaced later by ReloadSavedData.
        ThumbnailService = new ThumbnailService(Logger, () => Config.ThumbnailCacheEnabled);
        PhotoMetadataManager = new PhotoMetadataManager(Logger);
        VideoMetadataManager = new VideoMetadataManager(Logger);
        CastService = new CastService(Logger, AlbumCoverService);
        BackupManager = new BackupManager(Logger);
        DuplicateFileScanner = new DuplicateFileScanner(Logger);
        VideoConversionService = new VideoConversionService(Logger);
        ActivationService = new ActivationService(Logger);
        Config = ConfigManager.Load();
        Logger.IsEnabled = Config.EnableMelmeDorLogs;
        foreach (var p in PlaylistManager.Load()) Playlists.Add(p);
        // FilterItem runs for each item whenever the view is refreshed, which the search and type
        // setters trigger.
        FilteredLibrary = CollectionViewSource.GetDefaultView(Library);
        FilteredLibrary.Filter = FilterItem;
    }
    public AppConfig Config { get => _config; set { _config = value; OnPropertyChanged(nameof(Config)); } }
    public bool IsProActivated => ActivationService.Current.IsActivated;
    public bool IsDemoMode => !IsProActivated;
    /// <summary>
    /// Each change refreshes the view immediately, so every keystroke re-runs FilterItem over the
    /// whole library.
    /// </summary>
    public string SearchText { get => _searchText; set { _searchText = value; FilteredLibrary.Refresh(); OnPropertyChanged(nameof(SearchText)); } }
    public MediaType? FilterType { get => _filterType; set { _filterType = value; FilteredLibrary.Refresh(); OnPropertyChanged(nameof(FilterType)); } }
    public string ScanStatus { get => _scanStatus; set { _scanStatus = value; OnPropertyChanged(nameof(ScanStatus)); } }
    /// <summary>
    /// Re-sorts on every change; the value is one of the display labels matched in ApplySort.
    /// </summary>
    public string SortBy { get => _sortBy; set { _sortBy = value; ApplySort(); OnPropertyChanged(nameof(SortBy)); } }
    public bool SortAscending { get => _sortAscending; set { _sortAscending = value; ApplySort(); OnPropertyChanged(nameof(SortAscending)); } }
    public async Task ScanAsync()
    {
        // The final "Scan complete" report shows only the count, such as "120 media files"; any
        // other message M is shown as "M (40 media files)".
        var progress = new Progress<ScanProgress>(p => ScanStatus = string.Equals(p.Message, "Scan complete", StringComparison.OrdinalIgnoreCase) ? $"{p.MediaAdded} media files" : $"{p.Message} ({p.MediaAdded} media files)");
        try {
            // The scanner also gets the demo flag and cap; CancellationToken.None means the scan
            // cannot be cancelled from here.
            var found = await Scanner.ScanAsync(Config, progress, CancellationToken.None, IsDemoMode, DemoMediaLimitPerType);
            PhotoMetadataManager.ApplyTo(found);
            VideoMetadataManager.ApplyTo(found);
            // Library is cleared only after the scan and metadata steps succeed, so an exception
            // before this point leaves the previous items in place.
            Library.Clear(); foreach (var i in ApplyDemoLimit(found)) Library.Add(i);
            MusicPlayer.SetQueue(Library.Where(i => i.MediaType == MediaType.Music), null);
            // The cache is written in Library's insertion order, because the sort lives only on
            // the view.
            LibraryCacheManager.Save(Library);
            ApplySort();
        } catch (Exception ex) { Logger.Log("Scan failed.", ex); ScanStatus = "Scan failed. See log file."; }
    }
    /// <summary>
    /// Rejects non-MediaItem objects, then applies the type filter if one is set. A blank query
    /// passes everything; otherwise the query is lowercased and matched with an ordinal Contains
    /// against the item's SearchText.
    /// </summary>
    bool FilterItem(object obj) {
        if (obj is not MediaItem i) return false;
        if (FilterType is not null && i.MediaType != FilterType) return false;
        return string.IsNullOrWhiteSpace(SearchText) || i.SearchText.Contains(SearchText.ToLowerInvariant());
    }
    /// <summary>
    /// The flag is set before loading, so an exception from LoadCachedLibrary does not cause a
    /// retry on a later call.
    /// </summary>
    public void EnsureCachedLibraryLoaded()
    {
        if (_cachedLibraryLoaded) return;
        _cachedLibraryLoaded = true;
        LoadCachedLibrary();
    }

    /// <summary>
    /// Appends to Library without clearing it, so callers must go through the once-only guard. An
    /// empty cache leaves Library, ScanStatus and the sort unchanged.
    /// </summary>
    void LoadCachedLibrary()
    {
        var cached = LibraryCacheManager.Load();
        if (cached.Count == 0) return;
        // Entries saved while activated are trimmed to 50 per type here once activation is gone;
        // ToList runs the lazy limiter once.
        cached = ApplyDemoLimit(cached).ToList();
        PhotoMetadataManager.ApplyTo(cached);
        VideoMetadataManager.ApplyTo(cached);
        // The trimmed list is what gets saved, and it is saved only when some music entry was
        // re-read.
        if (RefreshMissingCachedMusicMetadata(cached)) LibraryCacheManager.Save(cached);
        foreach (var item in cached) Library.Add(item);
        MusicPlayer.SetQueue(Library.Where(i => i.MediaType == MediaType.Music), null);
        ScanStatus = $"{Library.Count} media files";
        ApplySort();
    }
    /// <summary>
    /// Re-reads tags for music items that look untagged and reports whether any were re-read, even
    /// if the read found nothing new.
    /// </summary>
    bool RefreshMissingCachedMusicMetadata(List<MediaItem> cached)
    {
        bool changed = false;
        foreach (var item in cached.Where(i => i.MediaType == MediaType.Music && MusicMetadataNeedsRefresh(i)))
        {
            Scanner.ReadDisplayMetadata(item);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// This is a lazy iterator, so activation is checked when enumeration starts, not at call time.
    /// When not activated it keeps the first 50 of each type in input order; for example, 60 music
    /// then 10 photos yields 50 music and 10 photos.
    /// </summary>
    IEnumerable<MediaItem> ApplyDemoLimit(IEnumerable<MediaItem> items)
    {
        if (IsProActivated)
        {
            foreach (var item in items) yield return item;
            yield break;
        }
        var counts = new Dictionary<MediaType, int>();
        foreach (var item in items)
        {
            // For a type not seen yet, TryGetValue leaves count at 0.
            counts.TryGetValue(item.MediaType, out var count);
            if (count >= DemoMediaLimitPerType) continue;
            counts[item.MediaType] = count + 1;
            yield return item;
        }
    }
    /// <summary>
    /// True only when artist, album and duration are all missing and the title equals the file name
    /// without its extension, ignoring case; Title "song" with FileName "Song.mp3" qualifies.
    /// </summary>
    static bool MusicMetadataNeedsRefresh(MediaItem item)
    {
        return string.IsNullOrWhiteSpace(item.Artist) &&
               string.IsNullOrWhiteSpace(item.Album) &&
               !item.Duration.HasValue &&
               string.Equals(item.Title, Path.GetFileNameWithoutExtension(item.FileName), StringComparison.OrdinalIgnoreCase);
    }
    public void ReloadSavedData()
    {
        Config = ConfigManager.Load();
        Logger.IsEnabled = Config.EnableMelmeDorLogs;
        // A restored backup also brings back playlists and photo and video details, so they are
        // read again instead of being written back over the restored files at the next save.
        Playlists.Clear();
        foreach (var p in PlaylistManager.Load()) Playlists.Add(p);
        PhotoMetadataManager.Load();
        VideoMetadataManager.Load();
        // The guard is reset so EnsureCachedLibraryLoaded reads the cache again; without the reset
        // it would return early and leave Library empty.
        Library.Clear();
        _cachedLibraryLoaded = false;
        EnsureCachedLibraryLoaded();
        // Runs even when the cache was empty, the case where LoadCachedLibrary returns before
        // sorting.
        ApplySort();
    }
    /// <summary>
    /// Returns false with a user-facing message in error when deletion is disabled or any step
    /// throws. Steps after a failure are skipped, so a failing File.Delete leaves the item in
    /// Library.
    /// </summary>
    public bool DeleteMediaFile(MediaItem item, out string error)
    {
        error = "";
        if (!Config.EnableFileDeletion) { error = "File deletion is disabled in Settings."; return false; }
        try
        {
            // The track is stopped first so the player is not using the file while it is deleted.
            if (MusicPlayer.CurrentTrack?.FilePath == item.FilePath) MusicPlayer.Stop();
            // A file already missing from disk is not an error; the item is still removed
            // everywhere else.
            if (File.Exists(item.FilePath)) File.Delete(item.FilePath);
            Library.Remove(item);
            if (item.MediaType == MediaType.Photo) PhotoMetadataManager.DeletePhoto(item);
            if (item.MediaType == MediaType.Video)
            {
                VideoMetadataManager.DeleteVideo(item);
                var thumb = ThumbnailService.GetVideoThumbnailPath(item);
                // Has its own catch, so a thumbnail failure is only logged and the deletion goes
                // on.
                try { if (File.Exists(thumb)) File.Delete(thumb); } catch (Exception ex) { Logger.Log($"Video thumbnail cleanup failed after file deletion: {thumb}", ex); }
            }
            var playlistsChanged = false;
            // Paths are compared ignoring case; |= keeps the flag true once any playlist lost a
            // track, while every playlist is still scanned.
            foreach (var p in Playlists) playlistsChanged |= p.TrackPaths.RemoveAll(path => string.Equals(path, item.FilePath, StringComparison.OrdinalIgnoreCase)) > 0;
            if (playlistsChanged) PlaylistManager.Save(Playlists);
            MusicPlayer.SetQueue(Library.Where(i => i.MediaType == MediaType.Music), null);
            LibraryCacheManager.Save(Library);
            FilteredLibrary.Refresh();
            ScanStatus = $"{Library.Count} media files";
            return true;
        }
        catch (Exception ex) { Logger.Log($"File deletion failed: {item.FilePath}", ex); error = "MelmeDor could not delete this file. It may be open in another app or protected by Windows."; return false; }
    }
    public void ApplySort()
    {
        FilteredLibrary.SortDescriptions.Clear();
        // Any label not listed, including the default "Name", sorts by DisplayTitle; clearing
        // first leaves exactly one sort description.
        var prop = SortBy switch { "Date modified" => nameof(MediaItem.DateModified), "File size" => nameof(MediaItem.FileSize), "Media type" => nameof(MediaItem.MediaType), "Artist" => nameof(MediaItem.Artist), "Album" => nameof(MediaItem.Album), _ => nameof(MediaItem.DisplayTitle) };
        FilteredLibrary.SortDescriptions.Add(new SortDescription(prop, SortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
