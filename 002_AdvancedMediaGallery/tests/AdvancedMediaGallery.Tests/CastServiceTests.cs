/*
 * Drives CastService against a loopback receiver that records the media load it is sent, its
 * player state, whether its app is running, and every byte it fetches from the service's file
 * server. Each test writes its files into a private temp folder, casts them, then compares what
 * the receiver saw with those files. DisposeAsync stops any cast before closing the receiver and
 * deleting the folder, so the session is ended even when a test fails.
 */
using System.Diagnostics;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using Stubs;
using Xunit;

namespace AdvancedMediaGallery.Tests;

/// <summary>
/// CastService against the stand-in receiver on 127.0.0.1; the cast files are served on loopback too.
/// </summary>
public sealed class CastServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, receiver and
    /// service.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("cast-tests-").FullName;
    private readonly CastReceiver _receiver = new();
    private readonly CastService _cast = new(new ErrorLogger(), new AlbumCoverService());

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        try
        {
            // Stopping sits in try so the receiver is closed and the folder deleted even if
            // stopping throws.
            await _cast.StopCurrentAsync();
        }
        finally
        {
            _receiver.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public async Task CastAsync_SendsAPhotoTheDeviceFetches()
    {
        var photo = Item("beach.jpg", MediaType.Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
        var device = Device();

        await _cast.CastAsync(device, photo);

        Assert.True(_cast.IsCasting);
        Assert.Same(device, _cast.CurrentDevice);
        Assert.Equal("PLAYING", _receiver.PlayerState);
        Assert.Equal("image/jpeg", (string?)_receiver.Media!["contentType"]);
        // The content id is the URL the receiver fetched, so this checks that the receiver got the
        // file byte for byte.
        Assert.Equal(File.ReadAllBytes(photo.FilePath), _receiver.Fetched[(string)_receiver.Media["contentId"]!]);
    }

    [Fact]
    public async Task CastAsync_SendsMusicWithTagsAndServesItsCover()
    {
        var song = Song();

        await _cast.CastAsync(Device(), song);

        var metadata = _receiver.Media!["metadata"]!;
        Assert.Equal("audio/mpeg", (string?)_receiver.Media["contentType"]);
        Assert.Equal(("Night Drive", "The Band", "Roads"), ((string?)metadata["title"], (string?)metadata["artist"], (string?)metadata["albumName"]));
        // The cover that Song() writes beside the track must reach the receiver through the URL in
        // the first metadata image.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "cover.png")), _receiver.Fetched[(string)metadata["images"]![0]!["url"]!]);
    }

    [Fact]
    public async Task PauseThenPlayThenStop_DriveTheMediaSessionAndEndTheCast()
    {
        await _cast.CastAsync(Device(), Song());

        await _cast.PauseCurrentAsync();
        Assert.Equal("PAUSED", _receiver.PlayerState);
        Assert.True(_cast.IsCasting);
        await _cast.PlayCurrentAsync();
        Assert.Equal("PLAYING", _receiver.PlayerState);
        await _cast.StopCurrentAsync();

        Assert.False(_receiver.AppRunning);
        Assert.False(_cast.IsCasting);
        Assert.Null(_cast.CurrentDevice);
    }

    [Fact]
    public async Task RefusedVideo_ThrowsThenCastsAsTranscodedMp4WithinFullHd()
    {
        var clip = Path.Combine(_folder, "clip.avi");
        // Builds a one-second 2000x1000 MPEG-4 AVI; the direct cast of it below must be refused.
        using (var ffmpeg = Process.Start(Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg.exe"),
                   new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc=size=2000x1000:rate=5", "-t", "1", "-c:v", "mpeg4", clip }))
        {
            await ffmpeg.WaitForExitAsync();
        }

        var video = new MediaItem { FilePath = clip, FileName = "clip.avi", Folder = _folder, MediaType = MediaType.Video };
        var device = Device();

        await Assert.ThrowsAsync<InvalidOperationException>(() => _cast.CastAsync(device, video));
        // The refusal leaves no casting state, and the same device then takes the transcoded cast.
        Assert.False(_cast.IsCasting);
        await _cast.CastTranscodedVideoAsync(device, video);

        Assert.True(_cast.IsCasting);
        Assert.Equal("video/mp4", (string?)_receiver.Media!["contentType"]);
        var mp4 = _receiver.Fetched[(string)_receiver.Media["contentId"]!];
        Assert.Equal("ftyp"u8.ToArray(), mp4[4..8]);
        // Scaled down to fit 1920x1080 with its aspect kept: the avc1 sample entry (after stsd; ftyp names avc1 too) holds
        // the size, its avcC the H.264 High 4.1 profile.
        var stsd = mp4.AsSpan().IndexOf("stsd"u8);
        var avc1 = stsd + mp4.AsSpan(stsd).IndexOf("avc1"u8);
        var avcC = mp4.AsSpan().IndexOf("avcC"u8);
        // Width and height are 16-bit big-endian fields 28 and 30 bytes past the avc1 name.
        // Scaling 2000x1000 to 1920 wide with its 2:1 aspect kept gives 1920x960.
        Assert.Equal((1920, 960), ((mp4[avc1 + 28] << 8) | mp4[avc1 + 29], (mp4[avc1 + 30] << 8) | mp4[avc1 + 31]));
        Assert.Equal((100, 41), ((int)mp4[avcC + 5], (int)mp4[avcC + 7]));
    }

    [Fact]
    public async Task DeviceDroppingTheConnection_ClearsTheCastState()
    {
        await _cast.CastAsync(Device(), Item("beach.jpg", MediaType.Photo, new byte[] { 0xFF, 0xD8, 0xFF }));

        _receiver.Dispose();
        // The dropped connection is noticed asynchronously, so this polls every 100 ms for at most
        // 50 rounds, about five seconds.
        for (var wait = 0; wait < 50 && _cast.IsCasting; wait++)
        {
            await Task.Delay(100);
        }

        Assert.False(_cast.IsCasting);
        Assert.Null(_cast.CurrentDevice);
    }

    private CastDevice Device() => new() { Name = "Stand-in", Host = "127.0.0.1", Port = _receiver.Port };

    private MediaItem Song()
    {
        File.WriteAllBytes(Path.Combine(_folder, "cover.png"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 9, 9 });
        var song = Item("night-drive.mp3", MediaType.Music, new byte[] { (byte)'I', (byte)'D', (byte)'3', 4, 0, 0, 0, 0, 0, 0 });
        song.Title = "Night Drive";
        song.Artist = "The Band";
        song.Album = "Roads";
        return song;
    }

    private MediaItem Item(string name, MediaType type, byte[] content)
    {
        // Files go into the per-test folder, which DisposeAsync deletes.
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return new MediaItem { FilePath = path, FileName = name, Folder = _folder, MediaType = type };
    }
}
