using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using Xunit;

// Several tests change process-wide state (the app folder, PATH, the effective user) and the
// FFmpeg tests compete for the two cores, so no tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdvancedMediaGallery.Tests;

[CollectionDefinition(nameof(AppRulesTests), DisableParallelization = true)]
public sealed class AppRulesCollection { }

// Not run in parallel: the scan test briefly drops root rights for the whole process, and the
// metadata test writes the managers' files beside the test assembly.
[Collection(nameof(AppRulesTests))]
public sealed class AppRulesTests
{
    [DllImport("libc")] private static extern uint geteuid();
    [DllImport("libc")] private static extern int seteuid(uint euid);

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
            // Root reads any folder whatever its mode, so as root the scan runs as "nobody".
            var asRoot = geteuid() == 0;
            if (asRoot) Assert.Equal(0, seteuid(65534));
            List<MediaItem> items;
            try { items = await new MediaScanner(new ErrorLogger()).ScanAsync(new AppConfig { VideoDirectory = root.FullName }, null!, CancellationToken.None); }
            finally { if (asRoot) seteuid(0); }
            Assert.Equal(new[] { "a.mp4" }, items.Select(i => i.FileName));
        }
        finally
        {
            locked.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            root.Delete(true);
        }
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
