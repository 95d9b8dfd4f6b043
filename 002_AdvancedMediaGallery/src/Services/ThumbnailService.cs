/*
 * Produces thumbnails for photos and videos as WPF bitmaps. Photo thumbnails are decoded at a
 * fixed width and turned or mirrored by their EXIF orientation tag. When the cache delegate
 * returns true, they are also kept in memory under a key built from path, size and last write
 * time. Video thumbnails are JPEG files named by the SHA-256 of the video path, kept in a
 * "video-thumbnails" folder under the app directory. GenerateMissingVideoThumbnailsAsync runs
 * FFmpeg to fill that folder, LoadVideoThumbnail reads from it, and CleanUnusedVideoThumbnails
 * deletes files whose video is not in the given list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class ThumbnailService
{
    private readonly ErrorLogger _logger;
    /// <summary>
    /// Called on every request rather than read once, so a settings change takes effect at once.
    /// When it returns false, photos are decoded fresh on each call and video thumbnails are
    /// neither loaded nor generated.
    /// </summary>
    private readonly Func<bool> _isCacheEnabled;
    /// <summary>
    /// Keys compare case-insensitively, like Windows paths. Entries are only removed by
    /// ClearMemoryCache.
    /// </summary>
    private readonly ConcurrentDictionary<string, BitmapSource> _photoThumbnails = new(StringComparer.OrdinalIgnoreCase);

    public ThumbnailService(ErrorLogger logger, Func<bool> isCacheEnabled)
    {
        _logger = logger;
        _isCacheEnabled = isCacheEnabled;
    }

    public BitmapSource? LoadPhotoThumbnail(MediaItem item, int decodeSize = 220)
    {
        try
        {
            if (!_isCacheEnabled()) return CreatePhotoThumbnail(item, decodeSize);
            var key = GetPhotoThumbnailCacheKey(item, decodeSize);
            // Under concurrent calls for the same key the factory can run more than once, but only
            // one bitmap is stored. If the factory throws, nothing is stored and the catch below
            // logs it.
            return _photoThumbnails.GetOrAdd(key, _ => CreatePhotoThumbnail(item, decodeSize));
        }
        catch (Exception ex)
        {
            _logger.Log("Thumbnail failed for " + item.FilePath, ex);
            // Any decode, file or key error ends here as null after logging.
            return null;
        }
    }

    public string GetVideoThumbnailPath(MediaItem item)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "video-thumbnails");
        // The 64-character lowercase hex name is stable for a given path. Paths that differ only
        // in letter case hash to different files, even though the file lookups elsewhere ignore
        // case.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(item.FilePath))).ToLowerInvariant();
        return Path.Combine(folder, hash + ".jpg");
    }

    public BitmapImage? LoadVideoThumbnail(MediaItem item, int decodeSize = 260)
    {
        try
        {
            // Cached files are only read while the cache is on, matching the rule for generating
            // them.
            if (!_isCacheEnabled()) return null;
            var path = GetVideoThumbnailPath(item);
            if (!File.Exists(path)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            image.DecodePixelWidth = decodeSize;
            // OnLoad reads the whole file during EndInit, so the JPEG is not held open and can
            // later be deleted. Freeze lets the bitmap be used from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            _logger.Log("Video thumbnail failed for " + item.FilePath, ex);
            return null;
        }
    }

    public async Task<(int created, int skipped, int failed, string? error)> GenerateMissingVideoThumbnailsAsync(IEnumerable<MediaItem> videos, IProgress<string>? progress = null)
    {
        if (!_isCacheEnabled())
            return (0, 0, 0, "Thumbnail cache is disabled. Enable it in General settings to create and show cached video thumbnails.");

        var ffmpeg = FindFfmpeg();
        if (ffmpeg == null) return (0, 0, 0, FfmpegMissingMessage);
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "video-thumbnails"));
        int created = 0, skipped = 0, failed = 0;
        // Two items with the same FilePath map to the same output. The second is counted as
        // skipped instead of running FFmpeg twice.
        var processedOutputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var video in videos.Where(v => v.MediaType == MediaType.Video))
        {
            var output = GetVideoThumbnailPath(video);
            if (!processedOutputs.Add(output)) { skipped++; continue; }
            if (File.Exists(output)) { skipped++; continue; }
            progress?.Report("Creating thumbnail: " + video.FileName);

            // FFmpeg writes to a unique name such as "<hash>.<32 hex digits>.tmp.jpg", so a
            // partial frame never takes the final name. The .jpg ending lets FFmpeg pick its JPEG
            // writer.
            var tempOutput = Path.Combine(Path.GetDirectoryName(output) ?? AppContext.BaseDirectory, $"{Path.GetFileNameWithoutExtension(output)}.{Guid.NewGuid():N}.tmp.jpg");
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                // -n makes FFmpeg refuse to overwrite; -ss before -i seeks the input to 15 seconds
                // before decoding a single frame. -stream_loop repeats a shorter clip, so the seek
                // still lands on one of its frames instead of past its end.
                psi.ArgumentList.Add("-n");
                psi.ArgumentList.Add("-hide_banner");
                psi.ArgumentList.Add("-loglevel");
                psi.ArgumentList.Add("error");
                psi.ArgumentList.Add("-stream_loop");
                psi.ArgumentList.Add("-1");
                psi.ArgumentList.Add("-ss");
                psi.ArgumentList.Add("00:00:15");
                psi.ArgumentList.Add("-i");
                psi.ArgumentList.Add(video.FilePath);
                psi.ArgumentList.Add("-frames:v");
                psi.ArgumentList.Add("1");
                psi.ArgumentList.Add("-q:v");
                psi.ArgumentList.Add("3");
                psi.ArgumentList.Add(tempOutput);

                using var process = Process.Start(psi);
                // Process.Start can return null without throwing; that video is counted as failed.
                if (process == null) { failed++; continue; }
                // Both pipes start draining before the wait, so FFmpeg cannot stall on a full
                // output buffer.
                var errorTask = process.StandardError.ReadToEndAsync();
                var outputTask = process.StandardOutput.ReadToEndAsync();
                // Each video gets its own 45-second limit.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                try
                {
                    await process.WaitForExitAsync(timeout.Token);
                    await Task.WhenAll(errorTask, outputTask);
                }
                catch (OperationCanceledException)
                {
                    // The process can exit between the check and Kill; that error is ignored.
                    // Kill(true) also ends child processes.
                    try { if (!process.HasExited) process.Kill(true); } catch { }
                    failed++;
                    _logger.Log("FFmpeg thumbnail timed out for " + video.FilePath);
                    TryDeleteFile(tempOutput);
                    continue;
                }

                // Success needs both a zero exit code and the temp file on disk.
                if (process.ExitCode == 0 && File.Exists(tempOutput))
                {
                    // The final file may have appeared since the check at the top of the loop. The
                    // existing file is kept and this attempt counts as skipped.
                    if (File.Exists(output))
                    {
                        skipped++;
                        TryDeleteFile(tempOutput);
                        continue;
                    }
                    // File.Move does not overwrite, so a file created in the gap throws here. The
                    // outer catch then counts it as failed and removes the temp file.
                    File.Move(tempOutput, output);
                    created++;
                }
                else
                {
                    failed++;
                    // errorTask has already completed through Task.WhenAll, so this await returns
                    // the captured stderr text.
                    _logger.Log("FFmpeg thumbnail failed for " + video.FilePath + ": " + await errorTask);
                    TryDeleteFile(tempOutput);
                }
            }
            catch (Exception ex)
            {
                failed++;
                _logger.Log("FFmpeg thumbnail failed for " + video.FilePath, ex);
                TryDeleteFile(tempOutput);
            }
        }
        // Each video item lands in exactly one of the three counts; a null error means the loop
        // ran to the end.
        return (created, skipped, failed, null);
    }

    public (int deleted, int active, int failed) CleanUnusedVideoThumbnails(IEnumerable<MediaItem> videos)
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "video-thumbnails");
        if (!Directory.Exists(folder)) return (0, 0, 0);
        // The expected paths are built the same way as the files listed below (folder plus file
        // name), so a plain set lookup matches them.
        var active = videos
            .Where(v => v.MediaType == MediaType.Video)
            .Select(GetVideoThumbnailPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        int deleted = 0, activeCount = 0, failed = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*.jpg", SearchOption.TopDirectoryOnly))
        {
            // Leftover ".tmp.jpg" files also match "*.jpg" and are never in the active set, so
            // they are deleted too.
            if (active.Contains(file)) { activeCount++; continue; }
            try { File.Delete(file); deleted++; }
            catch (Exception ex) { failed++; _logger.Log("Unused video thumbnail could not be deleted: " + file, ex); }
        }
        return (deleted, activeCount, failed);
    }

    /// <summary>
    /// Only the in-memory photo bitmaps are dropped; video thumbnail files on disk stay.
    /// </summary>
    public void ClearMemoryCache() => _photoThumbnails.Clear();

    /// <summary>
    /// Unlike LoadPhotoThumbnail, this method does not catch errors. IgnoreImageCache makes WPF
    /// read the file again instead of reusing a bitmap cached for the same URI. The orientation is
    /// read by a second, separate open of the file.
    /// </summary>
    public static BitmapSource LoadOrientedPhoto(string filePath, int? decodePixelWidth = null)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(filePath);
        if (decodePixelWidth.HasValue) image.DecodePixelWidth = decodePixelWidth.Value;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache;
        image.EndInit();
        image.Freeze();
        return ApplyExifOrientation(image, ReadExifOrientation(filePath));
    }

    private static BitmapSource CreatePhotoThumbnail(MediaItem item, int decodeSize)
    {
        return LoadOrientedPhoto(item.FilePath, decodeSize);
    }


    private static string GetPhotoThumbnailCacheKey(MediaItem item, int decodeSize)
    {
        // Because the write time is part of the key, an edited file gets a new key, and its old
        // entry stays until cleared. A missing file gives 0, so its key is still formed and the
        // decode fails later. Example key: "path|220|ticks".
        var lastWrite = File.Exists(item.FilePath) ? File.GetLastWriteTimeUtc(item.FilePath).Ticks : 0;
        return $"{item.FilePath}|{decodeSize}|{lastWrite}";
    }

    private static BitmapSource ApplyExifOrientation(BitmapSource source, int orientation)
    {
        // EXIF values: 2 mirrors horizontally, 3 turns 180°, 4 mirrors vertically, 5 and 7 mirror
        // then rotate, 6 turns 90° and 8 turns 270°. Value 1 and anything outside 2–8 leave the
        // bitmap unchanged.
        System.Windows.Media.Transform? transform = orientation switch
        {
            2 => new System.Windows.Media.ScaleTransform(-1, 1, source.PixelWidth / 2.0, source.PixelHeight / 2.0),
            3 => new System.Windows.Media.RotateTransform(180),
            4 => new System.Windows.Media.ScaleTransform(1, -1, source.PixelWidth / 2.0, source.PixelHeight / 2.0),
            5 => CreateTransform(source, new System.Windows.Media.ScaleTransform(-1, 1, source.PixelWidth / 2.0, source.PixelHeight / 2.0), new System.Windows.Media.RotateTransform(270)),
            6 => new System.Windows.Media.RotateTransform(90),
            7 => CreateTransform(source, new System.Windows.Media.ScaleTransform(-1, 1, source.PixelWidth / 2.0, source.PixelHeight / 2.0), new System.Windows.Media.RotateTransform(90)),
            8 => new System.Windows.Media.RotateTransform(270),
            _ => null
        };

        if (transform == null) return source;

        var transformed = new TransformedBitmap(source, transform);
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// The children apply in order, first then second. Everything is frozen so the group can back a
    /// frozen TransformedBitmap.
    /// </summary>
    private static System.Windows.Media.TransformGroup CreateTransform(BitmapSource source, System.Windows.Media.Transform first, System.Windows.Media.Transform second)
    {
        first.Freeze();
        second.Freeze();
        var group = new System.Windows.Media.TransformGroup();
        group.Children.Add(first);
        group.Children.Add(second);
        group.Freeze();
        return group;
    }

    private static int ReadExifOrientation(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // DelayCreation avoids decoding pixels; only the metadata is needed.
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (frame.Metadata is not BitmapMetadata metadata) return 1;
            // Tag 274 is the EXIF Orientation field. The JPEG APP1 path is tried first, then the
            // TIFF-style IFD path; the first query present decides.
            string[] queries = ["/app1/ifd/{ushort=274}", "/ifd/{ushort=274}"];
            foreach (var query in queries)
            {
                if (!metadata.ContainsQuery(query)) continue;
                var value = metadata.GetQuery(query);
                // Codecs may return the tag as different integer types. Any other type falls back
                // to 1.
                return value switch
                {
                    ushort u => u,
                    short s => s,
                    int i => i,
                    uint u => (int)u,
                    _ => 1
                };
            }
        }
        catch
        {
            // EXIF orientation is optional; failed metadata must not block photo viewing.
        }
        // 1 means upright, so ApplyExifOrientation returns the image unchanged.
        return 1;
    }

    private static void TryDeleteFile(string path)
    {
        // Best-effort cleanup: a file that is locked or already gone is ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    internal const string FfmpegMissingMessage = "FFmpeg was not found. Place ffmpeg.exe in the runtime folder or install FFmpeg and add it to Windows PATH.";

    /// <summary>
    /// Search order is the runtime subfolder, then the app folder, then each PATH entry in order.
    /// Entries are trimmed of surrounding spaces, and any entry that throws is skipped.
    /// </summary>
    internal static string? FindFfmpeg()
    {
        var local = Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg.exe");
        if (File.Exists(local)) return local;
        var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(beside)) return beside;
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var path in paths)
        {
            try
            {
                var candidate = Path.Combine(path.Trim(), "ffmpeg.exe");
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }
}
