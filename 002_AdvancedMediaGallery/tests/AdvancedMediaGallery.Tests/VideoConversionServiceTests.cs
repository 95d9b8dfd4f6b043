/*
 * Runs VideoConversionService on short clips that the bundled ffmpeg generates in a per-test temp
 * folder. The tests check the output name and codecs, the order of the progress messages, the
 * clean-up after a cancel or an ffmpeg failure, and the error when no ffmpeg can be found.
 * SyncProgress collects reports on the calling thread in the order they were sent.
 * FfmpegMissingTests repoints the program folder and PATH and restores both afterwards, relying on
 * test parallelization being off.
 */
using System.Diagnostics;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using Xunit;

namespace AdvancedMediaGallery.Tests;

public sealed class VideoConversionServiceTests : IDisposable
{
    private static readonly string Ffmpeg = Path.Combine(AppContext.BaseDirectory, "runtime", "ffmpeg.exe");
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("convtest").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task ConvertsToH264AacMp4BesideTheOriginalReportingEachStage()
    {
        // The source is itself clip.mp4, so the result must take a new name and leave it alone.
        var video = MakeVideo("clip.mp4", seconds: 2, "160x120");
        var originalBytes = File.ReadAllBytes(video.FilePath);
        var reports = new List<VideoConversionProgress>();

        var result = await new VideoConversionService(new ErrorLogger())
            .ConvertAsync(video, "cpu", new SyncProgress(reports.Add), CancellationToken.None);

        // clip.mp4 is taken, so the result gets the next free name, with " (2)" before the
        // extension.
        Assert.Equal(Path.Combine(_folder, "clip (2).mp4"), result);
        Assert.Equal(originalBytes, File.ReadAllBytes(video.FilePath));
        // Given only an input, ffmpeg prints the stream list on stderr and exits with an error, so
        // only the text is used.
        var streams = RunFfmpeg("-hide_banner", "-i", result).Error;
        Assert.Contains("Video: h264", streams);
        Assert.Contains("Audio: aac", streams);
        // Consecutive repeats collapse to one entry, so the many "Converting video with CPU..."
        // reports count as one stage.
        var stages = reports.Select(r => r.Message).Where((m, i) => i == 0 || m != reports[i - 1].Message);
        Assert.Equal(new[] { "Starting CPU conversion...", "Converting video with CPU...", "Conversion complete. Copying video to your folder...", "Conversion complete." }, stages);
        var lastRunning = reports.Last(r => r.Message.StartsWith("Converting"));
        // The duration is compared to one decimal place, so a value near 2.0 passes.
        Assert.Equal(2, lastRunning.DurationSeconds, 1);
        Assert.True(lastRunning.ConvertedSeconds > 1.5, "converted seconds come from ffmpeg's progress output");
        Assert.True(reports[^1].IsComplete);
    }

    [Fact]
    public async Task CancelDuringConversionLeavesNoNewFile()
    {
        var video = MakeVideo("long.avi", seconds: 20, "640x480");
        // Temp files left by earlier runs are listed first, so only files this run leaves behind
        // would make the lists differ.
        var tempBefore = Directory.GetFiles(Path.GetTempPath(), "MelmeDor-convert-*");
        using var cts = new CancellationTokenSource();
        // Cancels on the first running-stage report, so ffmpeg is stopped partway through encoding
        // the 20-second clip.
        var progress = new SyncProgress(p => { if (p.Message.StartsWith("Converting")) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new VideoConversionService(new ErrorLogger()).ConvertAsync(video, "cpu", progress, cts.Token));

        // Only the source remains, so no partial output was left beside it.
        Assert.Equal(new[] { video.FilePath }, Directory.GetFiles(_folder));
        Assert.Equal(tempBefore, Directory.GetFiles(Path.GetTempPath(), "MelmeDor-convert-*"));
    }

    [Fact]
    public async Task FailingFfmpegThrowsWithItsErrorText()
    {
        var path = Path.Combine(_folder, "broken.avi");
        // Plain text named .avi makes ffmpeg fail on reading its input, and that error text must
        // reach the exception.
        File.WriteAllText(path, "not a video");

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new VideoConversionService(new ErrorLogger()).ConvertAsync(new MediaItem { FilePath = path, FileName = "broken.avi" }, "cpu", null, CancellationToken.None));

        Assert.Contains("Invalid data found when processing input", ex.Message);
        Assert.Equal(new[] { path }, Directory.GetFiles(_folder));
    }

    private MediaItem MakeVideo(string name, int seconds, string size)
    {
        var path = Path.Combine(_folder, name);
        var run = RunFfmpeg("-hide_banner", "-loglevel", "error",
            "-f", "lavfi", "-i", $"testsrc=duration={seconds}:size={size}:rate=25",
            "-f", "lavfi", "-i", $"sine=duration={seconds}",
            "-c:v", "mpeg4", "-c:a", "mp2", path);
        // If generation fails, ffmpeg's stderr becomes the failure message.
        Assert.True(run.ExitCode == 0, run.Error);
        return new MediaItem { FilePath = path, FileName = name, MediaType = MediaType.Video };
    }

    private static (int ExitCode, string Error) RunFfmpeg(params string[] args)
    {
        // Only stderr is redirected, and it is read to the end before WaitForExit, so a full pipe
        // cannot keep ffmpeg from exiting.
        var psi = new ProcessStartInfo(Ffmpeg, args) { RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error);
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool and can reorder reports; this does not.</summary>
    private sealed class SyncProgress(Action<VideoConversionProgress> report) : IProgress<VideoConversionProgress>
    {
        public void Report(VideoConversionProgress value) => report(value);
    }
}

public sealed class FfmpegMissingTests
{
    [Fact]
    public async Task MissingFfmpegGivesTheNotFoundMessage()
    {
        // The lookup reads runtime/ and the program folder, then PATH; all three point at an empty
        // folder here. No tests run in parallel, so no other test sees this.
        const string baseKey = "APP_CONTEXT_BASE_DIRECTORY";
        // The saved values, which may be null, are put back in finally.
        var originalBase = AppContext.GetData(baseKey);
        var originalPath = Environment.GetEnvironmentVariable("PATH");
        var empty = Directory.CreateTempSubdirectory("noffmpeg").FullName;
        try
        {
            AppContext.SetData(baseKey, empty + Path.DirectorySeparatorChar);
            Environment.SetEnvironmentVariable("PATH", empty);
            var ex = await Assert.ThrowsAsync<FileNotFoundException>(() =>
                new VideoConversionService(new ErrorLogger()).ConvertAsync(new MediaItem { FilePath = Path.Combine(empty, "a.mkv") }, "cpu", null, CancellationToken.None));
            Assert.Equal("FFmpeg was not found. Place ffmpeg.exe in the runtime folder or install FFmpeg and add it to Windows PATH.", ex.Message);
        }
        finally
        {
            AppContext.SetData(baseKey, originalBase);
            Environment.SetEnvironmentVariable("PATH", originalPath);
            Directory.Delete(empty, true);
        }
    }
}
