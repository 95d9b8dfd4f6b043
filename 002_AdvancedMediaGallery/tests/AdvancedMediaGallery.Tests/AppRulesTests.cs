/*
 * Checks app-wide rules through the real services. The scanner sorts files by extension into
 * music, video and photo, caps each type in demo mode, and skips a subfolder it cannot open. The
 * library cache gives back the scanned paths, and saved photo and video details reach items whose
 * paths differ only in case. Permission tests run their work through AsNobodyAsync, which drops
 * root to another user for the call and switches back afterwards.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using Xunit;

// Several tests change process-wide state (the app folder, PATH, the effective user, files beside
// the test assembly) and the FFmpeg tests compete for the two cores, so no tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedMediaGallery.Tests;

public sealed class AppRulesTests
{
    /// <summary>
    /// Raw libc calls that read and set the effective user id; only Unix-like systems have them.
    /// </summary>
    [DllImport("libc")] private static extern uint geteuid();
    [DllImport("libc")] private static extern int seteuid(uint euid);

    [Fact]
    public async Task ScanAsync_SortsFilesByTypeCapsEachTypeInDemoModeAndTheCacheKeepsThem()
    {
        using var app = new TempAppFolder();
        var media = Directory.CreateDirectory(Path.Combine(app.Path, "media")).FullName;
        foreach (var name in new[] { "a.mp3", "b.flac", "c.m4a", "d.mp4", "e.mkv", "f.jpg", "notes.txt" })
            File.WriteAllText(Path.Combine(media, name), "");

        // With a cap of 2, three music files, two videos and one photo give 2, 2 and 1 items, and
        // notes.txt is dropped for having no media type; progress is passed as null.
        var items = await new MediaScanner(new ErrorLogger()).ScanAsync(new AppConfig { CombinedMediaDirectory = media }, null!, CancellationToken.None, demoMode: true, demoLimitPerType: 2);

        Assert.Equal(2, items.Count(i => i.MediaType == MediaType.Music));
        // The two video names are ordered before comparing, because this test does not check their
        // scan order.
        Assert.Equal(new[] { "d.mp4", "e.mkv" }, items.Where(i => i.MediaType == MediaType.Video).Select(i => i.FileName).Order());
        Assert.Equal("f.jpg", Assert.Single(items, i => i.MediaType == MediaType.Photo).FileName);
        var cache = new LibraryCacheManager(new ErrorLogger());
        cache.Save(items);
        Assert.Equal(items.Select(i => i.FilePath), cache.Load().Select(i => i.FilePath));
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public async Task ScanAsync_SkipsASubfolderItCannotOpen()
    {
        var root = Directory.CreateTempSubdirectory("melmedor-scan-");
        var locked = root.CreateSubdirectory("locked");
        try
        {
            File.WriteAllText(Path.Combine(root.FullName, "a.mp4"), "");
            File.WriteAllText(Path.Combine(locked.FullName, "b.mp4"), "");
            root.UnixFileMode = (UnixFileMode)0b111_101_101; // rwxr-xr-x
            locked.UnixFileMode = UnixFileMode.None;
            // As root, the empty mode of the locked folder would not stop the read, so the scan
            // runs as nobody.
            var items = await AsNobodyAsync(() => new MediaScanner(new ErrorLogger()).ScanAsync(new AppConfig { VideoDirectory = root.FullName }, null!, CancellationToken.None));
            Assert.Equal(new[] { "a.mp4" }, items.Select(i => i.FileName));
        }
        finally
        {
            // The owner needs these bits back, or the recursive delete cannot list the locked
            // folder.
            locked.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            root.Delete(true);
        }
    }

    /// <summary>Root reads any folder or file whatever its mode, so as root the work runs as "nobody".</summary>
    internal static async Task<T> AsNobodyAsync<T>(Func<Task<T>> work)
    {
        var asRoot = geteuid() == 0;
        // The switch is asserted so that a failed call stops the test instead of letting it run
        // with root rights; finally switches back even when work throws.
        if (asRoot) Assert.Equal(0, seteuid(65534));
        try { return await work(); }
        finally { if (asRoot) seteuid(0); }
    }

    [Fact]
    public void SavedPhotoAndVideoDetails_MatchPathsWithoutRegardToCase()
    {
        var photoFile = Path.Combine(AppContext.BaseDirectory, "photo-metadata.json");
        var videoFile = Path.Combine(AppContext.BaseDirectory, "video-metadata.json");
        try
        {
            File.WriteAllText(photoFile, """{ "C:\\Media\\Beach.JPG": { "Caption": "Sunset" } }""");
            File.WriteAllText(videoFile, """{ "C:\\Media\\Trip.MP4": { "Title": "Road trip" } }""");
            // The saved keys differ from these paths only in case, so the caption and title arrive
            // only if the lookup ignores case.
            var photo = new MediaItem { FilePath = @"c:\media\beach.jpg", MediaType = MediaType.Photo };
            var video = new MediaItem { FilePath = @"c:\media\trip.mp4", MediaType = MediaType.Video };

            new PhotoMetadataManager(new ErrorLogger()).ApplyTo(new[] { photo });
            new VideoMetadataManager(new ErrorLogger()).ApplyTo(new[] { video });

            Assert.Equal("Sunset", photo.Caption);
            Assert.Equal("Road trip", video.Title);
        }
        finally
        {
            File.Delete(photoFile);
            File.Delete(videoFile);
        }
    }
}
