/*
 * Holds TempAppFolder, which points AppContext.BaseDirectory at a fresh temp folder while a test
 * runs. Also holds tests of services that keep their files there: backup and restore of config,
 * playlists, photo and video details and the state file; the duplicate finder; and activation
 * failures. Each test creates its services after the folder is set, so their files land in that
 * folder and are deleted with it.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using Xunit;

namespace AdvancedMediaGallery.Tests;

/// <summary>
/// The services keep their files beside the program (AppContext.BaseDirectory), which these tests
/// point at a temporary folder; the setting is process-wide, so no tests run in parallel.
/// </summary>
public sealed class TempAppFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("melmedor-").FullName;

    /// <summary>
    /// The trailing separator gives the same form BaseDirectory normally has, so paths combined
    /// onto it stay inside the folder.
    /// </summary>
    public TempAppFolder() => AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path + System.IO.Path.DirectorySeparatorChar);

    public void Dispose()
    {
        // Setting the key to null makes BaseDirectory fall back to its default for later tests.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", null);
        Directory.Delete(Path, true);
    }
}

public sealed class SettingsServicesTests
{
    [Fact]
    public void RestoredBackupBringsBackConfigPlaylistsAndMetadata()
    {
        using var app = new TempAppFolder();
        var logger = new ErrorLogger();
        var configs = new ConfigManager(logger);
        var playlists = new PlaylistManager(logger);
        var photos = new PhotoMetadataManager(logger);
        var videos = new VideoMetadataManager(logger);
        var backups = new BackupManager(logger);
        var config = new AppConfig();
        var photo = new MediaItem { FilePath = Path.Combine(app.Path, "a.jpg"), MediaType = MediaType.Photo };
        var video = new MediaItem { FilePath = Path.Combine(app.Path, "b.mp4"), MediaType = MediaType.Video };
        // SaveAll stamps one word into every kind of saved data, so after the restore each one
        // must read back "before" rather than "after".
        void SaveAll(string word)
        {
            config.MusicDirectory = word;
            configs.Save(config);
            playlists.Save([new Playlist { Name = word }]);
            photo.Caption = word;
            photos.SavePhoto(photo);
            video.Title = word;
            videos.SaveVideo(video);
            File.WriteAllText(Path.Combine(app.Path, ".mnstate"), word);
        }

        SaveAll("before");
        // IsType checks that a backup was made and hands back the non-null info.
        var backup = Assert.IsType<BackupInfo>(backups.CreateBackup(config));
        SaveAll("after");

        // Load runs before ApplyTo so that the restored files are applied, not the values saved
        // second.
        Assert.True(backups.RestoreBackup(backup, config));
        // MainViewModel.ReloadSavedData reads the same files again through these calls.
        photos.Load();
        videos.Load();
        photos.ApplyTo([photo]);
        videos.ApplyTo([video]);
        Assert.Equal("before", configs.Load().MusicDirectory);
        Assert.Equal("before", Assert.Single(playlists.Load()).Name);
        Assert.Equal("before", photo.Caption);
        Assert.Equal("before", video.Title);
        Assert.Equal("before", File.ReadAllText(Path.Combine(app.Path, ".mnstate")));
        // The restore first keeps the current state as a backup whose name starts with
        // before-restore_.
        Assert.Contains(backups.ListBackups(), info => info.Name.StartsWith("before-restore_"));
    }

    [Fact, UnsupportedOSPlatform("windows")]
    public async Task DuplicateFinderGroupsEqualFilesAndIgnoresOthers()
    {
        using var app = new TempAppFolder();
        var photoFolder = Directory.CreateDirectory(Path.Combine(app.Path, "photos")).FullName;
        File.WriteAllText(Path.Combine(photoFolder, "x.jpg"), "same picture");
        File.WriteAllText(Path.Combine(photoFolder, "y.jpg"), "same picture");
        File.WriteAllText(Path.Combine(photoFolder, "z.jpg"), "else picture");
        File.WriteAllText(Path.Combine(photoFolder, "notes.txt"), "same picture");
        // song.mp3 sits in the combined folder with a different size, so it has no match.
        File.WriteAllText(Path.Combine(app.Path, "song.mp3"), "a longer song");
        // A folder and a same-sized file that cannot be read are skipped, not an end to the scan.
        var locked = Directory.CreateDirectory(Path.Combine(photoFolder, "locked"));
        File.WriteAllText(Path.Combine(locked.FullName, "w.jpg"), "same picture");
        var unreadable = Path.Combine(photoFolder, "v.jpg");
        File.WriteAllText(unreadable, "same picture");
        // The app folder stays traversable for nobody, while v.jpg and the locked folder get no
        // mode bits at all.
        File.SetUnixFileMode(app.Path, (UnixFileMode)0b111_101_101); // rwxr-xr-x
        File.SetUnixFileMode(unreadable, UnixFileMode.None);
        locked.UnixFileMode = UnixFileMode.None;
        // The combined folder holds the photo folder, so every photo is found twice.
        var config = new AppConfig { CombinedMediaDirectory = app.Path, PhotoDirectory = photoFolder };

        List<DuplicateFileGroup> groups;
        // The scope takes every type. The locked folder gets its bits back in finally so
        // TempAppFolder can delete it. v.jpg needs no reset, because deleting a file depends on
        // its folder's mode.
        try { groups = await AppRulesTests.AsNobodyAsync(() => new DuplicateFileScanner(new ErrorLogger()).FindDuplicatesAsync(config, new DuplicateScanScope(true, true, true), null, CancellationToken.None)); }
        finally { locked.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute; }

        var group = Assert.Single(groups);
        // Only x.jpg and y.jpg group. z.jpg differs, notes.txt is not media, and a photo found
        // through both folders is not paired with itself.
        Assert.Equal(["x.jpg", "y.jpg"], group.Files.Select(file => Path.GetFileName(file.Path)));
    }

    [Theory]
    [InlineData(" ", "Email and license number are required.")]
    [InlineData("MN-1234-5678", "MelmeDor could not reach the activation server.")]
    public async Task ActivationStaysInDemoModeWithoutAValidAnswer(string key, string message)
    {
        using var app = new TempAppFolder();
        // Requests go to a proxy on a closed loopback port, so nothing leaves this machine and
        // the licence server is never reached.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 takes a free port, and stopping the listener closes it, so the proxy address
        // refuses connections.
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var previousProxy = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
        try
        {
            // A blank key fails before any request. The well-formed key is sent and fails at the
            // closed proxy.
            var snapshot = await new ActivationService(new ErrorLogger()).ActivateAsync("user@example.com", key);

            Assert.False(snapshot.IsActivated);
            Assert.True(snapshot.HasActivationProblem);
            Assert.StartsWith(message, snapshot.Message);
        }
        finally
        {
            // DefaultProxy is process-wide, so it is put back even when an assertion fails.
            HttpClient.DefaultProxy = previousProxy;
        }
    }
}
