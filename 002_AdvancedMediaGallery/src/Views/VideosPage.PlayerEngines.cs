/*
 * Plays one video through a chain of engines: an external mpv process embedded in a panel, a
 * WebView2 page with an HTML video element, Windows Media Player, a WPF MediaElement backup and
 * VLC. Shared helpers for position, duration, pause and play branch on the _using* flags, so
 * exactly one engine answers them. Each Try* method stops the other engines, sets those flags,
 * resets _openingTicks and usually starts _timer. Each call to UpdateTime counts as one opening
 * tick until a duration appears, and once the tick budget runs out it moves on in the order mpv,
 * modern player, Windows Media Player, missing-codec prompt. The mpv queries go over a named pipe
 * guarded by one semaphore.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace AdvancedMediaGallery.Views;

public partial class VideosPage : UserControl, ISearchRefreshable
{
    /// <summary>
    /// Polls the active engine. It refreshes mpv state first so the duration read below is current.
    /// With no known duration it counts an opening tick and may switch engines. Otherwise it syncs
    /// the sliders, the time text and the Play/Pause label.
    /// </summary>
    private async void UpdateTime()
    {
        if (_usingMpvPlayer)
        {
            // The mpv duration, position and pause fields are only filled by this pipe refresh, so
            // it is awaited before they are read.
            await RefreshMpvStateAsync();
        }

        var duration = GetVideoDurationSeconds();
        // A zero duration means the media has not opened yet. Every getter returns 0 for unknown
        // or non-positive values, except Windows Media Player, whose Duration is passed through as
        // is.
        if (duration <= 0)
        {
            if (_currentVideo != null)
            {
                _openingTicks++;

                if (_usingMpvPlayer)
                {
                    // An exit only counts as a startup failure within the first
                    // MpvStartupFallbackTicks ticks. MpvProcess_Exited uses the same bound.
                    if (_mpvProcess?.HasExited == true && _openingTicks <= MpvStartupFallbackTicks)
                    {
                        VideoStatusText.Text = "Trying modern player...";
                        UpdatePlayerInfoText();
                        _vm.Logger.Log("MPV exited before playback could start. Trying modern player. File: " + _currentVideo.FilePath);
                        TryModernPlayer();
                        return;
                    }

                    // Past the startup budget, a live mpv that still reports no duration is shown
                    // as Playing and no other engine is tried.
                    VideoStatusText.Text = _openingTicks <= MpvStartupFallbackTicks ? "Opening MPV..." : "Playing";
                    UpdatePlayerInfoText();
                    return;
                }

                // Status priority is modern, then VLC, then backup. With none of these flags set,
                // the Windows Media Player status string is shown, or "Opening..." when that
                // string is blank.
                var openingStatus = _usingModernPlayer ? "Opening modern player..." : _usingVlcPlayer ? "Opening VLC..." : _usingFallbackPlayer ? "Opening backup player..." : _player.Status;
                VideoStatusText.Text = string.IsNullOrWhiteSpace(openingStatus) ? "Opening..." : openingStatus;
                UpdatePlayerInfoText();

                // The modern player gets 10 ticks, or fewer if _modernPlayerFailed is set, before
                // falling to Windows Media Player, which resets _openingTicks to 0.
                if (_usingModernPlayer && (_modernPlayerFailed || _openingTicks >= 10))
                {
                    VideoStatusText.Text = "Trying Windows player...";
                    UpdatePlayerInfoText();
                    _vm.Logger.Log("Modern video player did not start video. Trying Windows Media Player. File: " + _currentVideo.FilePath);
                    TryWindowsMediaPlayer();
                }
                else if (!_usingModernPlayer && !_usingFallbackPlayer && !_usingVlcPlayer && _openingTicks >= 10)
                {
                    // This branch is reached when only Windows Media Player is active and 10 ticks
                    // passed without a duration. HandleMissingCodecFallback stops the timer, so
                    // the branch fires once per opening.
                    VideoStatusText.Text = "Missing codec";
                    UpdatePlayerInfoText();
                    _vm.Logger.Log("Windows Media Player did not start video. WMP status: " + _player.Status + ". File: " + _currentVideo.FilePath);
                    HandleMissingCodecFallback();
                }
                else if (_usingFallbackPlayer && _openingTicks >= 12 && !_codecAlertShown)
                {
                    // _codecAlertShown keeps this message to a single showing while later ticks
                    // keep arriving here.
                    _codecAlertShown = true;
                    VideoStatusText.Text = "Codec missing";
                    UpdatePlayerInfoText();
                    _vm.Logger.Log("Video did not start in WPF fallback player. File: " + _currentVideo.FilePath);
                    ShowVideoMessage("MelmeDor could not play this video. The codec may be missing or the file may be damaged.", "Video playback problem");
                }
                else if (_usingVlcPlayer && _openingTicks >= 12 && !_codecAlertShown)
                {
                    // VLC gets 12 ticks before the WPF backup takes over. TryFallbackPlayer resets
                    // _openingTicks, so the backup's own 12-tick count starts fresh.
                    VideoStatusText.Text = "Trying backup player...";
                    UpdatePlayerInfoText();
                    _vm.Logger.Log("VLC player did not start video, switching to WPF backup player. File: " + _currentVideo.FilePath);
                    TryFallbackPlayer();
                }
            }

            return;
        }

        // _seekLock is true only while the code itself writes the two slider values.
        _seekLock = true;
        // Both sliders take a 0–1 fraction. For example, 30 s into a 120 s video gives 0.25.
        var progress = GetVideoPositionSeconds() / duration;
        Seek.Value = progress;
        VideoProgress.Value = progress;
        _seekLock = false;
        // Each side picks its own format. For example, 75 s of 3725 s shows as 01:15/1:02:05.
        TimeText.Text = FormatPlaybackTime(TimeSpan.FromSeconds(GetVideoPositionSeconds())) + "/" + FormatPlaybackTime(TimeSpan.FromSeconds(duration));

        // The mpv, modern, WPF and VLC engines are mapped onto the numbers this method tests: 2
        // for Paused and 3 for Playing. Only Windows Media Player's PlayState can yield 1, which
        // is handled as Stopped.
        var state = _usingMpvPlayer ? (_mpvPaused ? 2 : 3) : _usingModernPlayer ? (_isPlaying ? 3 : 2) : _usingFallbackPlayer ? (_isPlaying ? 3 : 2) : _usingVlcPlayer ? (_isPlaying ? 3 : 2) : _player.PlayState;
        if (state == 1 && _currentVideo != null)
        {
            _isPlaying = false;
            PlayButton.Content = "Play";
            VideoStatusText.Text = "Stopped";
            UpdatePlayerInfoText();
            // A stop hands audio back through RestoreMusic, while a pause does not.
            RestoreMusic();
        }
        else if (state == 2)
        {
            _isPlaying = false;
            PlayButton.Content = "Play";
            VideoStatusText.Text = "Paused";
            UpdatePlayerInfoText();
        }
        else if (state == 3)
        {
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoStatusText.Text = "Playing";
            UpdatePlayerInfoText();
        }
    }

    /// <summary>
    /// Returns the duration in seconds, checking engines in the same order as the other helpers.
    /// VLC's Length is in milliseconds, so 90000 becomes 90. Unknown or non-positive values become
    /// 0, which UpdateTime reads as still opening.
    /// </summary>
    private double GetVideoDurationSeconds()
    {
        if (_usingMpvPlayer)
        {
            return _mpvDuration > 0 ? _mpvDuration : 0;
        }

        if (_usingModernPlayer)
        {
            return _modernDuration > 0 ? _modernDuration : 0;
        }

        if (_usingVlcPlayer && _vlcPlayer != null)
        {
            return _vlcPlayer.Length > 0 ? _vlcPlayer.Length / 1000.0 : 0;
        }

        if (_usingFallbackPlayer)
        {
            return FallbackVideo.NaturalDuration.HasTimeSpan ? FallbackVideo.NaturalDuration.TimeSpan.TotalSeconds : 0;
        }

        return _player.Duration;
    }

    /// <summary>
    /// Negative spans are clamped to zero first. Under an hour the format is mm:ss, so 65 s gives
    /// 01:05. From an hour on it is h:mm:ss, so 3725 s gives 1:02:05.
    /// </summary>
    private static string FormatPlaybackTime(TimeSpan time)
    {
        time = TimeSpan.FromSeconds(Math.Max(0, time.TotalSeconds));
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss")
            : time.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Position is clamped at zero for mpv, the modern player and VLC, whose Time is in
    /// milliseconds. The WPF backup and Windows Media Player values are returned as read.
    /// </summary>
    private double GetVideoPositionSeconds()
    {
        if (_usingMpvPlayer)
        {
            return Math.Max(0, _mpvPosition);
        }

        if (_usingModernPlayer)
        {
            return Math.Max(0, _modernPosition);
        }

        if (_usingVlcPlayer && _vlcPlayer != null)
        {
            return Math.Max(0, _vlcPlayer.Time / 1000.0);
        }

        return _usingFallbackPlayer ? FallbackVideo.Position.TotalSeconds : _player.Position;
    }

    /// <summary>
    /// Seeks the active engine. For mpv and the modern player the cached position is updated at
    /// once, so the next UpdateTime shows the target before the engine reports back. The mpv seek
    /// uses absolute+exact and is not awaited.
    /// </summary>
    private void SetVideoPositionSeconds(double seconds)
    {
        if (_usingMpvPlayer)
        {
            _mpvPosition = Math.Max(0, seconds);
            _ = SendMpvCommandAsync("seek", seconds, "absolute+exact");
            return;
        }

        if (_usingModernPlayer)
        {
            _modernPosition = Math.Max(0, seconds);
            // The invariant culture keeps a dot decimal separator, so a comma-decimal locale
            // cannot break the script.
            ExecuteModernVideoCommand("const v=document.querySelector('video'); if(v) v.currentTime=" + _modernPosition.ToString(CultureInfo.InvariantCulture) + ";");
            return;
        }

        if (_usingVlcPlayer && _vlcPlayer != null)
        {
            // VLC takes milliseconds, so 12.5 s becomes 12500.
            _vlcPlayer.Time = (long)(Math.Max(0, seconds) * 1000);
            return;
        }

        if (_usingFallbackPlayer)
        {
            FallbackVideo.Position = TimeSpan.FromSeconds(seconds);
            return;
        }

        _player.Position = seconds;
    }

    /// <summary>
    /// Pauses the active engine. The mpv flag is set before the pipe command, so UpdateTime shows
    /// Paused right away. For the modern player no local flag changes here.
    /// </summary>
    private void PauseActiveVideo()
    {
        if (_usingMpvPlayer)
        {
            _mpvPaused = true;
            _ = SendMpvCommandAsync("set_property", "pause", true);
            return;
        }

        if (_usingModernPlayer)
        {
            ExecuteModernVideoCommand("const v=document.querySelector('video'); if(v) v.pause();");
            return;
        }

        if (_usingVlcPlayer) _vlcPlayer?.Pause();
        else if (_usingFallbackPlayer) FallbackVideo.Pause();
        else _player.Pause();
    }

    private void PlayActiveVideo()
    {
        if (_usingMpvPlayer)
        {
            _mpvPaused = false;
            _ = SendMpvCommandAsync("set_property", "pause", false);
            return;
        }

        if (_usingModernPlayer)
        {
            // If the browser refuses to play, the page posts an error message shaped like its own
            // event messages.
            ExecuteModernVideoCommand("const v=document.querySelector('video'); if(v) v.play().catch(()=>chrome.webview.postMessage({type:'error', duration:0, position:0}));");
            return;
        }

        if (_usingVlcPlayer) _vlcPlayer?.Play();
        else if (_usingFallbackPlayer) FallbackVideo.Play();
        else _player.Play();
    }

    /// <summary>
    /// First engine in the chain. It resolves mpv.exe, tears down every other engine, embeds mpv in
    /// the panel through --wid and gives it a fresh pipe for IPC. A missing executable, a null
    /// process or any exception during setup moves on to TryModernPlayer.
    /// </summary>
    private void TryMpvPlayer()
    {
        if (_currentVideo == null) return;

        var mpvPath = ResolveMpvPath();
        if (mpvPath == null)
        {
            _vm.Logger.Log("MPV player is not available. Trying modern player. File: " + _currentVideo.FilePath);
            TryModernPlayer();
            return;
        }

        try
        {
            StopMpvPlayer();
            StopModernPlayer();

            StopVlc();
            _player.Stop();
            // Stop followed by Open("") leaves Windows Media Player with no file. TryModernPlayer
            // and HandleMissingCodecFallback use the same pair.
            _player.Open("");
            FallbackVideo.Stop();
            FallbackVideo.Source = null;

            // The host is attached before the arguments are built, and AddMpvArguments reads
            // _mpvPanel.Handle for --wid.
            AttachMpvPlayerHost();
            PlayerHost.Visibility = Visibility.Visible;
            ModernVideoView.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Collapsed;
            VlcVideoView.Visibility = Visibility.Collapsed;

            // Each launch gets its own GUID-based pipe name. The name has to be set before
            // AddMpvArguments, which leaves out --input-ipc-server when it is blank.
            _mpvIpcPipeName = $"melmedor-mpv-{Guid.NewGuid():N}";
            _mpvDuration = 0;
            _mpvPosition = 0;
            _mpvPaused = false;

            var startInfo = new ProcessStartInfo
            {
                FileName = mpvPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(mpvPath) ?? AppContext.BaseDirectory
            };
            AddMpvArguments(startInfo, _currentVideo.FilePath);

            var process = Process.Start(startInfo);
            if (process == null)
            {
                _vm.Logger.Log("MPV player did not start. Trying modern player. File: " + _currentVideo.FilePath);
                TryModernPlayer();
                return;
            }

            // MpvProcess_Exited ignores any sender other than the current _mpvProcess, so an exit
            // from a replaced instance has no effect.
            _mpvProcess = process;
            _mpvProcess.EnableRaisingEvents = true;
            _mpvProcess.Exited += MpvProcess_Exited;

            _usingMpvPlayer = true;
            _usingModernPlayer = false;
            _usingFallbackPlayer = false;
            _usingVlcPlayer = false;
            _openingTicks = 0;
            _codecAlertShown = false;
            VlcFallbackButton.Visibility = Visibility.Collapsed;
            // Playing is shown at once. RefreshMpvStateAsync later reads mpv's actual pause
            // property.
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoFullscreenButton.IsEnabled = true;
            VideoStatusText.Text = "Opening MPV...";
            UpdatePlayerInfoText();
            _timer.Start();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("MPV player could not open video: " + _currentVideo.FilePath, ex);
            TryModernPlayer();
        }
    }

    /// <summary>
    /// Checks four places in order: runtime under the app folder, the app folder itself, tools/mpv
    /// under the app folder, and tools/mpv under the current directory. It returns null if none
    /// exist, which makes TryMpvPlayer go straight to the modern player.
    /// </summary>
    private static string? ResolveMpvPath()
    {
        var runtimePath = Path.Combine(AppContext.BaseDirectory, "runtime", "mpv.exe");
        if (File.Exists(runtimePath)) return runtimePath;

        var sideBySidePath = Path.Combine(AppContext.BaseDirectory, "mpv.exe");
        if (File.Exists(sideBySidePath)) return sideBySidePath;

        var toolsPath = Path.Combine(AppContext.BaseDirectory, "tools", "mpv", "mpv.exe");
        if (File.Exists(toolsPath)) return toolsPath;

        var currentDirectoryPath = Path.Combine(Environment.CurrentDirectory, "tools", "mpv", "mpv.exe");
        return File.Exists(currentDirectoryPath) ? currentDirectoryPath : null;
    }

    /// <summary>
    /// The volume slider is 0–1 and mpv takes 0–100, so 0.456 becomes 46 after the clamp and
    /// rounding. --osc=no hides mpv's own controls, and the video path goes last as the positional
    /// argument. ArgumentList quotes each item, so paths with spaces pass intact.
    /// </summary>
    private void AddMpvArguments(ProcessStartInfo startInfo, string videoPath)
    {
        var volume = (int)Math.Round(Math.Clamp(Volume.Value, 0, 1) * 100);
        var windowId = _mpvPanel.Handle.ToInt64();
        startInfo.ArgumentList.Add("--force-window=yes");
        startInfo.ArgumentList.Add("--no-terminal");
        startInfo.ArgumentList.Add("--really-quiet");
        startInfo.ArgumentList.Add("--osc=no");
        startInfo.ArgumentList.Add($"--wid={windowId}");
        if (!string.IsNullOrWhiteSpace(_mpvIpcPipeName))
        {
            // This is the Windows named-pipe path form. SendMpvCommandAsync connects to the same
            // name on the local machine.
            startInfo.ArgumentList.Add($"--input-ipc-server=\\\\.\\pipe\\{_mpvIpcPipeName}");
        }
        startInfo.ArgumentList.Add($"--volume={volume}");
        startInfo.ArgumentList.Add("--title=MelmeDor - " + (_currentVideo?.DisplayTitle ?? Path.GetFileName(videoPath)));
        startInfo.ArgumentList.Add(videoPath);
    }

    /// <summary>
    /// Exited is raised off the UI thread, so the work is marshalled to the dispatcher. An exit
    /// counts as a startup failure when no duration was ever read and it came within the tick
    /// budget; the chain then moves to the modern player. Any other exit is shown as Finished.
    /// </summary>
    private void MpvProcess_Exited(object? sender, EventArgs e)
    {
        Process? ended = null;
        Dispatcher.Invoke(() =>
        {
            // A sender that is no longer _mpvProcess belongs to an instance already stopped or
            // replaced.
            if (!_usingMpvPlayer || sender != _mpvProcess) return;

            var wasStartupFailure = _mpvDuration <= 0 && _openingTicks <= MpvStartupFallbackTicks;
            ended = _mpvProcess;
            _mpvProcess = null;
            _usingMpvPlayer = false;
            _isPlaying = false;
            PlayButton.Content = "Play";
            VideoStatusText.Text = wasStartupFailure ? "MPV failed" : "Finished";
            UpdatePlayerInfoText();
            RestoreMusic();
            // A normal end stops the timer, so no later tick takes it for a player that failed to open.
            if (!wasStartupFailure) _timer.Stop();

            if (wasStartupFailure && _currentVideo != null)
            {
                _vm.Logger.Log("MPV exited during startup. Trying modern player. File: " + _currentVideo.FilePath);
                TryModernPlayer();
            }
        });
        // Disposed here and not on the dispatcher: Process holds its own lock while it raises
        // Exited, so disposing it from another thread meanwhile would deadlock.
        ended?.Dispose();
    }

    /// <summary>
    /// Reads duration, time-pos and pause one after another. _refreshingMpvState drops overlapping
    /// calls, since UpdateTime is async void and can start again while an earlier refresh still
    /// awaits the pipe. Invalid replies, -1 or null, leave the cached fields unchanged.
    /// </summary>
    private async Task RefreshMpvStateAsync()
    {
        if (!_usingMpvPlayer || _mpvProcess == null) return;

        // An exited process is handled by MpvProcess_Exited and by the startup check in
        // UpdateTime.
        if (_mpvProcess.HasExited)
        {
            return;
        }

        if (_refreshingMpvState) return;
        _refreshingMpvState = true;
        try
        {
            var duration = await GetMpvNumberPropertyAsync("duration");
            if (duration > 0)
                _mpvDuration = duration;

            var position = await GetMpvNumberPropertyAsync("time-pos");
            if (position >= 0)
                _mpvPosition = position;

            var paused = await GetMpvBoolPropertyAsync("pause");
            if (paused != null)
                _mpvPaused = paused.Value;
        }
        finally
        {
            _refreshingMpvState = false;
        }
    }

    /// <summary>
    /// Returns -1 for any failure: no reply, no data field, a non-number or NaN. The caller ignores
    /// a duration of 0 but accepts a time-pos of 0.
    /// </summary>
    private async Task<double> GetMpvNumberPropertyAsync(string propertyName)
    {
        using var document = await SendMpvCommandAsync("get_property", propertyName);
        if (document == null || !document.RootElement.TryGetProperty("data", out var data)) return -1;
        return data.ValueKind == JsonValueKind.Number && data.TryGetDouble(out var value) && !double.IsNaN(value) ? value : -1;
    }

    /// <summary>
    /// Null means unknown, so a failed read never flips the cached pause flag.
    /// </summary>
    private async Task<bool?> GetMpvBoolPropertyAsync(string propertyName)
    {
        using var document = await SendMpvCommandAsync("get_property", propertyName);
        if (document == null || !document.RootElement.TryGetProperty("data", out var data)) return null;
        return data.ValueKind == JsonValueKind.True ? true : data.ValueKind == JsonValueKind.False ? false : null;
    }

    /// <summary>
    /// Sends one request over a new pipe connection. The params array is serialized as
    /// {"command":[...]}, so get_property with duration becomes
    /// {"command":["get_property","duration"]}. Lines with an event field are notifications rather
    /// than the reply and are skipped. One 1.5 s timeout covers connect, write and reads, and any
    /// exception yields null. The caller disposes the returned document.
    /// </summary>
    private async Task<JsonDocument?> SendMpvCommandAsync(params object?[] command)
    {
        if (string.IsNullOrWhiteSpace(_mpvIpcPipeName)) return null;

        // The semaphore allows only one connection and exchange at a time, including the unawaited
        // seek, pause and play commands.
        await _mpvIpcLock.WaitAsync();
        try
        {
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            using var pipe = new NamedPipeClientStream(".", _mpvIpcPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cancellation.Token);

            // UTF-8 without a byte order mark means no BOM bytes precede the JSON line. AutoFlush
            // sends each line as soon as it is written.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);

            var request = JsonSerializer.Serialize(new { command });
            await writer.WriteLineAsync(request.AsMemory(), cancellation.Token);

            // After 8 lines with no reply, the loop ends and null is returned.
            for (var attempts = 0; attempts < 8; attempts++)
            {
                var line = await reader.ReadLineAsync(cancellation.Token);
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("event", out _))
                {
                    document.Dispose();
                    continue;
                }

                return document;
            }
        }
        catch
        {
        }
        finally
        {
            _mpvIpcLock.Release();
        }

        return null;
    }

    /// <summary>
    /// Clears every mpv field before touching the process, so the getters and UpdateTime see mpv as
    /// inactive even if stopping throws. Events are turned off first, so this deliberate close does
    /// not reach MpvProcess_Exited. The window is asked to close; after 800 ms the process tree is
    /// killed. The process is disposed in every case.
    /// </summary>
    private void StopMpvPlayer()
    {
        var process = _mpvProcess;
        _mpvProcess = null;
        _usingMpvPlayer = false;
        _mpvDuration = 0;
        _mpvPosition = 0;
        _mpvPaused = false;
        _refreshingMpvState = false;
        // With no pipe name, later SendMpvCommandAsync calls return null at once.
        _mpvIpcPipeName = null;
        if (process == null) return;

        try
        {
            process.EnableRaisingEvents = false;
            if (!process.HasExited)
            {
                process.CloseMainWindow();
                if (!process.WaitForExit(800))
                    process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("MPV player could not be stopped cleanly.", ex);
        }
        finally
        {
            process.Dispose();
        }
    }

    private void TryWindowsMediaPlayer()
    {
        if (_currentVideo == null) return;

        try
        {
            StopMpvPlayer();
            StopModernPlayer();
            StopVlc();
            FallbackVideo.Stop();
            FallbackVideo.Source = null;
            AttachWindowsPlayerHost();
            ModernVideoView.Visibility = Visibility.Collapsed;
            PlayerHost.Visibility = Visibility.Visible;
            FallbackVideo.Visibility = Visibility.Collapsed;
            VlcVideoView.Visibility = Visibility.Collapsed;
            _usingModernPlayer = false;
            _usingFallbackPlayer = false;
            _usingVlcPlayer = false;
            _openingTicks = 0;
            _codecAlertShown = false;
            VlcFallbackButton.Visibility = Visibility.Collapsed;
            _player.Open(new Uri(_currentVideo.FilePath).AbsoluteUri);
            _player.SetVolume(Volume.Value);
            _player.Play();
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoFullscreenButton.IsEnabled = true;
            VideoStatusText.Text = "Opening Windows player...";
            UpdatePlayerInfoText();
            _timer.Start();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Windows Media Player could not open video: " + _currentVideo.FilePath, ex);
            HandleMissingCodecFallback();
        }
    }

    /// <summary>
    /// The WebView2 setup is awaited first. If it is not ready, Windows Media Player is tried
    /// before any current engine is stopped. Because the method is async void, failures are caught
    /// here and passed to TryWindowsMediaPlayer.
    /// </summary>
    private async void TryModernPlayer()
    {
        if (_currentVideo == null) return;

        try
        {
            await ConfigureModernPlayerAsync();
            if (!_modernPlayerReady || ModernVideoView.CoreWebView2 == null)
            {
                _vm.Logger.Log("Modern video player is not available. Trying Windows Media Player. File: " + _currentVideo.FilePath);
                TryWindowsMediaPlayer();
                return;
            }

            StopMpvPlayer();
            _player.Stop();
            _player.Open("");
            StopVlc();
            FallbackVideo.Stop();
            FallbackVideo.Source = null;
            DetachWindowsPlayerHost();
            ModernVideoView.Visibility = Visibility.Visible;
            PlayerHost.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Collapsed;
            VlcVideoView.Visibility = Visibility.Collapsed;
            _usingMpvPlayer = false;
            _usingModernPlayer = true;
            _usingFallbackPlayer = false;
            _usingVlcPlayer = false;
            _modernPlayerFailed = false;
            _modernDuration = 0;
            _modernPosition = 0;
            _openingTicks = 0;
            _codecAlertShown = false;
            VlcFallbackButton.Visibility = Visibility.Collapsed;
            VideoStatusText.Text = "Opening modern player...";
            UpdatePlayerInfoText();
            // The loaded page starts playback itself and reports back through
            // chrome.webview.postMessage.
            NavigateModernVideo(_currentVideo.FilePath, true);
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoFullscreenButton.IsEnabled = true;
            _timer.Start();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Modern video player could not open video: " + _currentVideo.FilePath, ex);
            TryWindowsMediaPlayer();
        }
    }

    private void NavigateModernVideo(string path, bool autoplay, double startAtSeconds = 0)
    {
        ModernVideoView.NavigateToString(BuildModernVideoHtml(path, autoplay, startAtSeconds, Volume.Value, false));
    }

    /// <summary>
    /// Builds a self-contained page around one video element. The file URI is JSON-serialized, so
    /// it lands in the script as a quoted, escaped string. Start time and volume use the invariant
    /// culture. Each media event posts type, duration, position and paused, with non-finite values
    /// sent as 0. The $$ raw string makes {{...}} the holes, so single CSS and script braces stay
    /// literal.
    /// </summary>
    private static string BuildModernVideoHtml(string path, bool autoplay, double startAtSeconds, double volume, bool showControls)
    {
        var uri = JsonSerializer.Serialize(new Uri(path).AbsoluteUri);
        var autoplayAttribute = autoplay ? "autoplay" : "";
        var controlsAttribute = showControls ? "controls" : "";
        // The start seek runs in the loadedmetadata handler, before that event is posted. A value
        // of 0 or less adds nothing.
        var startScript = startAtSeconds > 0
            ? "video.currentTime = " + startAtSeconds.ToString(CultureInfo.InvariantCulture) + ";"
            : "";
        var volumeValue = Math.Clamp(volume, 0, 1).ToString(CultureInfo.InvariantCulture);

        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <style>
    html, body { margin:0; width:100%; height:100%; background:#000; overflow:hidden; }
    video { width:100%; height:100%; background:#000; object-fit:contain; display:block; }
  </style>
</head>
<body>
  <video id="video" {{autoplayAttribute}} {{controlsAttribute}} playsinline></video>
  <script>
    const video = document.getElementById('video');
    const post = type => chrome.webview.postMessage({
      type,
      duration: Number.isFinite(video.duration) ? video.duration : 0,
      position: Number.isFinite(video.currentTime) ? video.currentTime : 0,
      paused: video.paused
    });
    video.src = {{uri}};
    video.volume = {{volumeValue}};
    video.addEventListener('loadedmetadata', () => { {{startScript}} post('loadedmetadata'); });
    video.addEventListener('canplay', () => post('canplay'));
    video.addEventListener('playing', () => post('playing'));
    video.addEventListener('pause', () => post('pause'));
    video.addEventListener('ended', () => post('ended'));
    video.addEventListener('error', () => post('error'));
    video.addEventListener('timeupdate', () => post('time'));
    if ({{(autoplay ? "true" : "false")}}) {
      video.play().catch(() => post('error'));
    }
  </script>
</body>
</html>
""";
    }

    /// <summary>
    /// Empties the video element instead of navigating away: pause, drop src, then load() so the
    /// element lets go of the file. The script is not awaited, while the cached duration, position
    /// and failure flag are reset at once.
    /// </summary>
    private void StopModernPlayer()
    {
        if (ModernVideoView.CoreWebView2 != null)
        {
            _ = ModernVideoView.ExecuteScriptAsync("const v=document.querySelector('video'); if(v){v.pause(); v.removeAttribute('src'); v.load();}");
        }

        ModernVideoView.Visibility = Visibility.Collapsed;
        _modernPlayerFailed = false;
        _modernDuration = 0;
        _modernPosition = 0;
    }

    /// <summary>
    /// The HTML volume range is 0–1, so 1.3 is sent as 1.
    /// </summary>
    private void SetModernVideoVolume(double volume)
    {
        if (ModernVideoView?.CoreWebView2 == null) return;
        var clampedVolume = Math.Clamp(volume, 0, 1).ToString(CultureInfo.InvariantCulture);
        _ = ModernVideoView.ExecuteScriptAsync("const v=document.querySelector('video'); if(v) v.volume=" + clampedVolume + ";");
    }

    /// <summary>
    /// Scripts are dropped without notice while WebView2 is uninitialised, and their results are
    /// never awaited.
    /// </summary>
    private void ExecuteModernVideoCommand(string script)
    {
        if (ModernVideoView?.CoreWebView2 == null) return;
        _ = ModernVideoView.ExecuteScriptAsync(script);
    }

    /// <summary>
    /// WPF MediaElement backup, reached from the VLC timeout in UpdateTime. If opening throws, the
    /// chain ends with a message to the user.
    /// </summary>
    private void TryFallbackPlayer()
    {
        if (_currentVideo == null) return;

        try
        {
            _vm.Logger.Log("Windows Media Player did not open video, switching to WPF fallback. WMP status: " + _player.Status + ". File: " + _currentVideo.FilePath);
            StopMpvPlayer();
            StopModernPlayer();
            StopVlc();
            _player.Stop();
            DetachWindowsPlayerHost();
            ModernVideoView.Visibility = Visibility.Collapsed;
            PlayerHost.Visibility = Visibility.Collapsed;
            FallbackVideo.Visibility = Visibility.Visible;
            VlcVideoView.Visibility = Visibility.Collapsed;
            _usingMpvPlayer = false;
            _usingModernPlayer = false;
            FallbackVideo.Source = new Uri(_currentVideo.FilePath);
            FallbackVideo.Volume = Volume.Value;
            FallbackVideo.Play();
            _usingFallbackPlayer = true;
            _usingVlcPlayer = false;
            _openingTicks = 0;
            _isPlaying = true;
            PlayButton.Content = "Pause";
            VideoFullscreenButton.IsEnabled = true;
            VideoStatusText.Text = "Opening fallback...";
            UpdatePlayerInfoText();
        }
        catch (Exception ex)
        {
            _vm.Logger.Log("Fallback video player failed: " + _currentVideo.FilePath, ex);
            VideoStatusText.Text = "Failed";
            UpdatePlayerInfoText();
            ShowVideoMessage("MelmeDor could not play this video. The codec may be missing or the file may be damaged.", "Video playback problem");
        }
    }

    /// <summary>
    /// End of the automatic chain. It stops the timer and Windows Media Player, disables fullscreen
    /// and shows the VLC button. With the prompt turned off in config, only a message is shown.
    /// Otherwise the video is paused and hidden while the window returns the user's choice, then
    /// restored. The don't-show-again choice is saved before any action runs, and VLC takes
    /// precedence over conversion.
    /// </summary>
    private void HandleMissingCodecFallback()
    {
        if (_currentVideo == null) return;

        // Stopping the timer first keeps UpdateTime from reaching this handler again while the
        // prompt is open.
        _timer.Stop();
        try { _player.Stop(); _player.Open(""); }
        catch (Exception ex) { _vm.Logger.Log("Windows Media Player could not be stopped before missing codec prompt.", ex); }
        _isPlaying = false;
        PlayButton.Content = "Play";
        VideoFullscreenButton.IsEnabled = false;
        VlcFallbackButton.Content = "Play in VLC";
        VlcFallbackButton.Visibility = Visibility.Visible;
        VideoStatusText.Text = "Missing codec";
        UpdatePlayerInfoText();

        if (!_vm.Config.ShowMissingCodecPrompt)
        {
            ShowVideoMessage("Windows Media Player cannot play this file. Please install the missing codecs or play the file externally with VLC.", "Missing Codec");
            return;
        }

        var wasPlaying = PauseAndHideVideoForOverlay();
        var action = ShowMissingCodecWindow();
        RestoreVideoAfterOverlay(wasPlaying);
        if (action.DontShowAgain)
        {
            _vm.Config.ShowMissingCodecPrompt = false;
            _vm.ConfigManager.Save(_vm.Config);
        }

        if (action.PlayInVlc)
        {
            PlayCurrentVideoInExternalVlc();
        }
        else if (action.ConvertToMp4)
        {
            // The conversion is started without being awaited.
            _ = ConvertCurrentVideoToMp4Async();
        }
    }
}
