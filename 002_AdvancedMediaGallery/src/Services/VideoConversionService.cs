using System.Diagnostics;
using System.Globalization;
using System.IO;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

/// <summary>
/// Converts one video with FFmpeg into an H.264/AAC MP4 that Windows can play, written beside the
/// original under a name that does not overwrite an existing file.
/// </summary>
public sealed class VideoConversionService
{
    private readonly ErrorLogger _logger;

    public VideoConversionService(ErrorLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reports Starting, then Running as FFmpeg's progress output arrives, then Finalizing while
    /// the result is copied into the video's folder, then Completed; returns the new file's path.
    /// Cancelling kills FFmpeg, removes the temporary and partial files and throws
    /// OperationCanceledException.
    /// </summary>
    public async Task<string> ConvertAsync(MediaItem video, string encoderKey, IProgress<VideoConversionProgress>? progress, CancellationToken cancellationToken)
    {
        var ffmpeg = ThumbnailService.FindFfmpeg() ?? throw new FileNotFoundException(ThumbnailService.FfmpegMissingMessage);
        // "cpu" (libx264) is the only encoder there is, so every encoderKey uses it.
        const string codec = "libx264", encoderName = "CPU";
        var stopwatch = Stopwatch.StartNew();
        progress?.Report(VideoConversionProgress.Starting(video.FileName, encoderName));
        var tempOutput = Path.Combine(Path.GetTempPath(), $"MelmeDor-convert-{Guid.NewGuid():N}.mp4");
        try
        {
            // -progress pipe:1 writes key=value blocks to stdout; stderr keeps the input's
            // Duration line and any error text. yuv420p is the pixel format players expect.
            var psi = new ProcessStartInfo(ffmpeg, ["-n", "-hide_banner", "-nostats", "-i", video.FilePath, "-sn", "-c:v", codec, "-pix_fmt", "yuv420p", "-c:a", "aac", "-movflags", "+faststart", "-progress", "pipe:1", tempOutput])
            {
                CreateNoWindow = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            using (var process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg could not be started."))
            {
                double duration = 0;
                var lastErrors = new Queue<string>();
                // Set once FFmpeg has written the input's header (Duration comes before "Stream
                // mapping:"), so every Running report after it carries the duration.
                var headerRead = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var errorTask = Task.Run(async () =>
                {
                    string? line;
                    while ((line = await process.StandardError.ReadLineAsync()) != null)
                    {
                        var trimmed = line.Trim();
                        if (trimmed.Length == 0) continue;
                        if (Volatile.Read(ref duration) <= 0 && trimmed.StartsWith("Duration: ", StringComparison.Ordinal)
                            && TimeSpan.TryParse(trimmed["Duration: ".Length..].Split(',')[0], CultureInfo.InvariantCulture, out var length))
                            Volatile.Write(ref duration, length.TotalSeconds);
                        if (trimmed.StartsWith("Stream mapping:", StringComparison.Ordinal)) headerRead.TrySetResult();
                        lastErrors.Enqueue(trimmed);
                        if (lastErrors.Count > 5) lastErrors.Dequeue();
                    }
                    headerRead.TrySetResult();
                    return string.Join(Environment.NewLine, lastErrors);
                });
                try
                {
                    await headerRead.Task.WaitAsync(cancellationToken);
                    double converted = 0;
                    string? line;
                    while ((line = await process.StandardOutput.ReadLineAsync(cancellationToken)) != null)
                    {
                        if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line["out_time_us=".Length..], out var microseconds))
                            converted = microseconds / 1_000_000.0;
                        else if (line.StartsWith("progress=", StringComparison.Ordinal))
                            progress?.Report(VideoConversionProgress.Running(video.FileName, converted, Volatile.Read(ref duration), stopwatch.Elapsed, encoderName));
                    }
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Kill(true) also ends child processes; waiting lets FFmpeg release the
                    // temporary file so it can be deleted below.
                    try { process.Kill(true); process.WaitForExit(); } catch { }
                    throw;
                }

                var errorText = await errorTask;
                if (process.ExitCode != 0 || !File.Exists(tempOutput))
                    throw new InvalidOperationException("FFmpeg could not convert " + video.FileName + ": " + errorText);
            }

            progress?.Report(VideoConversionProgress.Finalizing(video.FileName, stopwatch.Elapsed));
            var target = GetFreeTargetPath(video.FilePath);
            await using (var source = File.OpenRead(tempOutput))
            {
                // CreateNew never overwrites; a partial copy is removed when cancelled or failed.
                var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                try
                {
                    await using (destination)
                        await source.CopyToAsync(destination, cancellationToken);
                }
                catch
                {
                    TryDeleteFile(target);
                    throw;
                }
            }
            progress?.Report(VideoConversionProgress.Completed(video.FileName, stopwatch.Elapsed));
            return target;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Log("Video conversion failed for " + video.FilePath, ex);
            throw;
        }
        finally
        {
            TryDeleteFile(tempOutput);
        }
    }

    /// <summary>
    /// "clip.mkv" becomes "clip.mp4", or "clip (2).mp4", "clip (3).mp4" and so on when taken.
    /// </summary>
    private static string GetFreeTargetPath(string sourcePath)
    {
        var folder = Path.GetDirectoryName(sourcePath) ?? "";
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var target = Path.Combine(folder, name + ".mp4");
        for (var i = 2; File.Exists(target); i++)
            target = Path.Combine(folder, $"{name} ({i}).mp4");
        return target;
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
