/*
 * Finds a cover image in a music track's folder and serves it as a frozen WPF bitmap, as raw bytes
 * or as a MIME type. When no cover is found, it falls back to a generic image packed in the
 * application. All three outputs go through GetCoverPath, which scans a folder once and caches the
 * answer per folder for the life of the instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class AlbumCoverService
{
    public const string GenericAlbumCoverResource = "pack://application:,,,/Assets/generic-album-cover.png";

    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".webp" };
    /// <summary>
    /// Keyed by folder path, ignoring case; an empty answer is cached too, so this instance does
    /// not notice a cover added to the folder later.
    /// </summary>
    private readonly Dictionary<string, string> _coverPathCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Non-music items and folders that do not exist give an empty path. Candidates are image files
    /// whose name contains "cover"; the shortest file name wins, and ties are broken
    /// alphabetically. Example: cover.jpg, at 9 characters, beats back-cover.png and
    /// Cover-large.jpg.
    /// </summary>
    public string GetCoverPath(MediaItem? track)
    {
        if (track is null || track.MediaType != MediaType.Music)
        {
            return "";
        }

        // The track's Folder is preferred; the file's own directory is used only when Folder is
        // blank.
        var albumFolder = string.IsNullOrWhiteSpace(track.Folder) ? Path.GetDirectoryName(track.FilePath) ?? "" : track.Folder;
        if (string.IsNullOrWhiteSpace(albumFolder) || !Directory.Exists(albumFolder))
        {
            return "";
        }

        if (_coverPathCache.TryGetValue(albumFolder, out var cachedPath))
        {
            return cachedPath;
        }

        var coverPath = Directory.EnumerateFiles(albumFolder)
            .Where(path => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .Where(path => Path.GetFileNameWithoutExtension(path).Contains("cover", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => Path.GetFileName(path).Length)
            .ThenBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault() ?? "";

        _coverPathCache[albumFolder] = coverPath;
        return coverPath;
    }

    public BitmapImage LoadCoverImage(MediaItem? track)
    {
        var path = GetCoverPath(track);
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                return LoadFileImage(path);
            }
            catch
            {
                // Fall back to the generic cover if a user file is corrupt or unsupported.
            }
        }

        return LoadPackImage(GenericAlbumCoverResource);
    }

    public byte[] LoadCoverBytes(MediaItem? track)
    {
        var path = GetCoverPath(track);
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        // The generic image bytes come from the application resource; a missing resource gives an
        // empty array rather than an exception.
        var uri = new Uri(GenericAlbumCoverResource, UriKind.Absolute);
        using var stream = Application.GetResourceStream(uri)?.Stream;
        if (stream is null)
        {
            return Array.Empty<byte>();
        }

        using var memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        return memoryStream.ToArray();
    }

    public string GetCoverContentType(MediaItem? track)
    {
        var path = GetCoverPath(track);
        // A cover file gone since it was found is served as the generic PNG, as LoadCoverBytes does.
        var extension = string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? ".png" : Path.GetExtension(path).ToLowerInvariant();
        // Unknown extensions fall through to image/png, as .png does.
        return extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/png"
        };
    }

    private static BitmapImage LoadFileImage(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path);
        // OnLoad reads the whole file now so it is not left locked, IgnoreImageCache makes a
        // replaced cover load fresh, and Freeze lets the image cross threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static BitmapImage LoadPackImage(string uri)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(uri, UriKind.Absolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
