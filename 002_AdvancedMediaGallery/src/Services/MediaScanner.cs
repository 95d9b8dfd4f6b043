/*
 * Finds media files under the folders named in the config and turns them into MediaItem records on
 * a thread-pool task. BuildRoots turns the config into a de-duplicated list of folders, each with
 * an optional type hint. ScanAsync walks every folder recursively, BuildItem classifies each file
 * by extension and hint, and ReadDisplayMetadata adds pixel size, tags or duration. Progress goes
 * out as a fresh ScanProgress per file, and a failure on one file is logged and skips only that
 * file.
 */
using System.IO;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

/// <summary>
/// One snapshot of scan state; ScanAsync creates a new instance for every report instead of
/// changing a shared one. CurrentPath stays empty for missing-folder and final reports.
/// </summary>
public sealed class ScanProgress
{
    public int FilesSeen { get; set; }
    public int MediaAdded { get; set; }
    public string CurrentPath { get; set; } = "";
    public string Message { get; set; } = "";
}

public sealed class MediaScanner
{
    private readonly ErrorLogger _logger;
    /// <summary>
    /// The extension sets compare case-insensitively, so .JPG and .jpg match, and no extension sits
    /// in more than one set, so an unhinted file maps to a single type.
    /// </summary>
    private static readonly HashSet<string> MusicExt = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm" };
    private static readonly HashSet<string> PhotoExt = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
    public MediaScanner(ErrorLogger logger) { _logger = logger; }

    /// <summary>
    /// Runs the whole scan on the thread pool. On cancellation both loops break, and the items
    /// found so far are still returned after a final "Scan complete" report. A token already
    /// cancelled before the task starts yields a cancelled task instead.
    /// </summary>
    public Task<List<MediaItem>> ScanAsync(AppConfig config, IProgress<ScanProgress> progress, CancellationToken token, bool demoMode = false, int demoLimitPerType = 50) => Task.Run(() =>
    {
        var items = new List<MediaItem>();
        var roots = BuildRoots(config);
        int seen = 0;
        var typeCounts = new Dictionary<MediaType, int>();
        foreach (var root in roots)
        {
            if (token.IsCancellationRequested) break;
            if (!Directory.Exists(root.Path))
            {
                progress?.Report(new ScanProgress { Message = "Missing folder: " + root.Path });
                continue;
            }
            IEnumerable<string> files;
            // The enumeration is lazy; subfolders that cannot be opened are skipped instead of
            // failing the loop below. Hidden and system files are still listed.
            try { files = Directory.EnumerateFiles(root.Path, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }); }
            catch (Exception ex) { _logger.Log("Unable to enumerate folder: " + root.Path, ex); continue; }
            foreach (var file in files)
            {
                if (token.IsCancellationRequested) break;
                // Counts every file listed, including files that are not media and items dropped
                // by the demo limit.
                seen++;
                try
                {
                    var item = BuildItem(file, root.Hint);
                    if (item != null)
                    {
                        // Once a type's count in typeCounts reaches demoLimitPerType, later items
                        // of that type are dropped; with the default of 50, the 51st photo found
                        // is skipped but still reported.
                        if (demoMode && typeCounts.TryGetValue(item.MediaType, out var count) && count >= demoLimitPerType)
                        {
                            progress?.Report(new ScanProgress { FilesSeen = seen, MediaAdded = items.Count, CurrentPath = file, Message = $"Demo limit reached for {item.MediaType}" });
                            continue;
                        }
                        items.Add(item);
                        typeCounts[item.MediaType] = typeCounts.TryGetValue(item.MediaType, out count) ? count + 1 : 1;
                        // Metadata is read only for kept items, after they are already in the
                        // list, so the item stays in the list whatever the metadata read does.
                        ReadDisplayMetadata(item);
                    }
                    progress?.Report(new ScanProgress { FilesSeen = seen, MediaAdded = items.Count, CurrentPath = file, Message = "Scanning " + Path.GetFileName(file) });
                }
                catch (Exception ex) { _logger.Log("Skipping unreadable media file: " + file, ex); }
            }
        }
        progress?.Report(new ScanProgress { FilesSeen = seen, MediaAdded = items.Count, Message = "Scan complete" });
        return items;
    }, token);

    /// <summary>
    /// Order sets priority: the combined folder first, then music, video, extra video, photo and
    /// extra photo. Duplicates are grouped by path text ignoring case and the first entry wins, so
    /// a folder set as both the combined and the music folder is scanned once with no hint. Paths
    /// are compared only as strings, so a path with and without a trailing separator stays two
    /// roots.
    /// </summary>
    private static List<(string Path, MediaType? Hint)> BuildRoots(AppConfig config)
    {
        var roots = new List<(string Path, MediaType? Hint)>();
        if (!string.IsNullOrWhiteSpace(config.CombinedMediaDirectory)) roots.Add((config.CombinedMediaDirectory, null));
        if (!string.IsNullOrWhiteSpace(config.MusicDirectory)) roots.Add((config.MusicDirectory, MediaType.Music));
        if (!string.IsNullOrWhiteSpace(config.VideoDirectory)) roots.Add((config.VideoDirectory, MediaType.Video));
        // A null extra-folder list is treated as empty, and blank entries are dropped.
        roots.AddRange((config.AdditionalVideoDirectories ?? new()).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => (path, (MediaType?)MediaType.Video)));
        if (!string.IsNullOrWhiteSpace(config.PhotoDirectory)) roots.Add((config.PhotoDirectory, MediaType.Photo));
        roots.AddRange((config.AdditionalPhotoDirectories ?? new()).Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => (path, (MediaType?)MediaType.Photo)));
        return roots.GroupBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Returns null for files that are not media. A hint fixes the type, but the extension must
    /// still belong to that type: a .jpg under the music folder is dropped, not reclassified as a
    /// photo. Without a hint the type comes from whichever set holds the extension.
    /// </summary>
    private static MediaItem? BuildItem(string path, MediaType? hint)
    {
        var ext = Path.GetExtension(path);
        MediaType? type = hint;
        if (type == null)
        {
            if (MusicExt.Contains(ext)) type = MediaType.Music;
            else if (VideoExt.Contains(ext)) type = MediaType.Video;
            else if (PhotoExt.Contains(ext)) type = MediaType.Photo;
        }
        if (type == null) return null;
        if (type == MediaType.Music && !MusicExt.Contains(ext)) return null;
        if (type == MediaType.Video && !VideoExt.Contains(ext)) return null;
        if (type == MediaType.Photo && !PhotoExt.Contains(ext)) return null;
        // Size and write time are read from disk here; if the file has vanished, the exception
        // reaches the per-file catch in ScanAsync.
        var fi = new FileInfo(path);
        return new MediaItem
        {
            FilePath = path,
            FileName = fi.Name,
            Extension = ext,
            Folder = fi.DirectoryName ?? "",
            MediaType = type.Value,
            FileSize = fi.Length,
            DateModified = fi.LastWriteTime,
            Title = Path.GetFileNameWithoutExtension(fi.Name)
        };
    }

    /// <summary>
    /// Public, so it can be rerun on a single item. Any exception is caught here and never reaches
    /// the caller. Music failures are not logged and leave the fields set by BuildItem, such as the
    /// file-name title.
    /// </summary>
    public void ReadDisplayMetadata(MediaItem item)
    {
        try
        {
            if (item.MediaType == MediaType.Photo)
            {
                using var stream = File.OpenRead(item.FilePath);
                // DelayCreation asks WPF not to decode the image up front; only the pixel size and
                // metadata are read before the stream is closed at the end of the block.
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None);
                item.Width = frame.PixelWidth;
                item.Height = frame.PixelHeight;
                // DateTaken text is parsed with the current culture's rules; a missing or
                // unparsable value leaves the item's DateTaken unchanged.
                if (frame.Metadata is System.Windows.Media.Imaging.BitmapMetadata md && DateTime.TryParse(md.DateTaken, out var taken)) item.DateTaken = taken;
            }
            else if (item.MediaType == MediaType.Music)
            {
                using var tf = TagLib.File.Create(item.FilePath);
                item.Title = CleanTag(tf.Tag.Title);
                // Falls back from first performer to first album artist, so a blank performer with
                // album artist "X" gives "X".
                item.Artist = FirstCleanTag(tf.Tag.FirstPerformer, tf.Tag.FirstAlbumArtist);
                item.Album = CleanTag(tf.Tag.Album);
                item.TrackNumber = tf.Tag.Track;
                // A zero or negative duration is stored as null.
                item.Duration = tf.Properties.Duration > TimeSpan.Zero ? tf.Properties.Duration : null;
                if (string.IsNullOrWhiteSpace(item.Title)) item.Title = Path.GetFileNameWithoutExtension(item.FileName);
            }
            else
            {
                item.Title = Path.GetFileNameWithoutExtension(item.FileName);
            }
        }
        catch (Exception ex)
        {
            if (item.MediaType != MediaType.Music) _logger.Log("Metadata read failed for " + item.FilePath, ex);
        }
    }

    private static string CleanTag(string? value) => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    /// <summary>
    /// Returns the first value that is non-blank after trimming, or "" when every value is blank or
    /// none are given.
    /// </summary>
    private static string FirstCleanTag(params string?[] values)
    {
        foreach (var value in values)
        {
            var cleaned = CleanTag(value);
            if (!string.IsNullOrWhiteSpace(cleaned)) return cleaned;
        }
        return "";
    }
}
