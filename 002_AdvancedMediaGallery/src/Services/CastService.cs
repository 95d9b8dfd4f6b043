/*
 * Every cast runs the same path under one lock. The service connects to the device, or keeps the
 * existing connection, and launches the media receiver app if none is running. It then registers
 * the file under a random token in a small HTTP server and sends LOAD with that URL, which the
 * device fetches itself. A read loop started per connection matches replies to waiting requests by
 * requestId and answers pings. Disconnect, reached from Stop, from a change of device or from a
 * broken connection, clears the session, the pending requests, the served files and the listener
 * together. Device discovery is separate: it runs mDNS queries and a port sweep in parallel and
 * never touches the cast state.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AdvancedMediaGallery.Models;
using Google.Protobuf;

namespace AdvancedMediaGallery.Services;

/// <summary>
/// Casts photos, music and videos to Chromecast devices. The device is driven over the Cast v2 channel (TLS to the
/// device port, each message a 4-byte big-endian length and a protobuf CastMessage carrying JSON), and it fetches the
/// media itself from a small HTTP server on this PC that serves only the files being cast.
/// </summary>
public sealed class CastService
{
    /// <summary>
    /// The app id sent with LAUNCH, and the one FindApp looks for right after launching.
    /// </summary>
    private const string DefaultMediaReceiver = "CC1AD845";
    private const string ConnectionNamespace = "urn:x-cast:com.google.cast.tp.connection";
    private const string HeartbeatNamespace = "urn:x-cast:com.google.cast.tp.heartbeat";
    private const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
    private const string MediaNamespace = "urn:x-cast:com.google.cast.media";
    /// <summary>
    /// Every frame goes out with SenderId as its source; ReceiverId is the platform-level
    /// destination used before an app transport exists.
    /// </summary>
    private const string SenderId = "sender-0";
    private const string ReceiverId = "receiver-0";
    /// <summary>
    /// This budget covers the TCP connect plus the TLS handshake, and every request except LOAD.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(10);
    // The device fetches and buffers the media before it answers LOAD.
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);

    private readonly ErrorLogger _logger;
    private readonly AlbumCoverService _albumCovers;
    // Photo slideshows and the main window can cast at the same time; one operation runs at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The callers' requests, the read loop's PONGs and the heartbeat loop can all write at once;
    /// this lock keeps each frame whole on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Maps a requestId to its waiter. RequestAsync adds and removes entries, the read loop
    /// completes them, and Disconnect fails all that remain.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode>> _pending = new();
    /// <summary>
    /// Maps a URL token to the file behind it; the HTTP server looks the request path up here
    /// without its leading slash.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServedFile> _served = new();
    private TcpClient? _client;
    private SslStream? _stream;
    private CastDevice? _connectedDevice;
    private string? _sessionId;
    /// <summary>
    /// Non-null means a receiver app is running and connected on this transport; LoadAsync launches
    /// one only while it is null.
    /// </summary>
    private string? _transportId;
    /// <summary>
    /// Zero means no media is loaded: Play and Pause then throw, and Stop skips the media STOP.
    /// </summary>
    private int _mediaSessionId;
    /// <summary>
    /// Incremented atomically before each request, so the first id is 1 and no two requests share
    /// one.
    /// </summary>
    private int _requestId;
    private TcpListener? _http;
    /// <summary>
    /// Cancelling this token kills the running FFmpeg and deletes its output. Swapping it with
    /// Interlocked gives each transcode a single owner that cancels it.
    /// </summary>
    private CancellationTokenSource? _transcode;

    public CastService(ErrorLogger logger, AlbumCoverService albumCovers)
    {
        _logger = logger;
        _albumCovers = albumCovers;
    }

    /// <summary>
    /// Set only after a LOAD succeeds, and cleared by EndSession, which also covers a device that
    /// ends the session by itself.
    /// </summary>
    public bool IsCasting { get; private set; }
    public CastDevice? CurrentDevice { get; private set; }

    /// <summary>
    /// Looks for devices by mDNS (_googlecast._tcp.local) and by a direct scan of the Cast port on the local IPv4
    /// subnets, both within the timeout. Returns an empty list when nothing answers.
    /// </summary>
    public Task<List<CastDevice>> DiscoverAsync(TimeSpan timeout) => Task.Run(() => DiscoverCoreAsync(timeout));

    public async Task CastAsync(CastDevice device, MediaItem item)
    {
        // The cover is read here, on the caller's thread and before the first await, so AlbumCoverService's cache is
        // never used from two threads.
        var cover = item.MediaType == MediaType.Music ? GetCover(item) : null;
        // A direct cast ends any transcode still running, so its FFmpeg and temp file go away.
        Interlocked.Exchange(ref _transcode, null)?.Cancel();
        await LoadAsync(device, item, new ServedFile(item.FilePath, null, GetContentType(item.FilePath), null), cover);
    }

    /// <summary>
    /// Streams a fragmented H.264/AAC MP4 while FFmpeg is still writing it and loads it once some is ready.
    /// </summary>
    public Task CastEarlyTranscodedVideoAsync(CastDevice device, MediaItem item) => CastTranscodedAsync(device, item, true);

    /// <summary>
    /// Converts the whole video to an H.264/AAC MP4 first and loads it when FFmpeg has finished.
    /// </summary>
    public Task CastTranscodedVideoAsync(CastDevice device, MediaItem item) => CastTranscodedAsync(device, item, false);

    public Task PlayCurrentAsync() => SendMediaCommandAsync("PLAY");

    public Task PauseCurrentAsync() => SendMediaCommandAsync("PAUSE");

    /// <summary>
    /// Stops the media, ends the receiver app and closes the connection. The cast state is cleared even when the
    /// device does not answer.
    /// </summary>
    public async Task StopCurrentAsync()
    {
        // Cancelling before waiting for the gate stops a transcode that is still waiting for
        // FFmpeg, which runs outside the gate.
        Interlocked.Exchange(ref _transcode, null)?.Cancel();
        await _gate.WaitAsync();
        try
        {
            // A media or receiver STOP is sent only when connected and after a receiver app was
            // launched.
            if (_stream != null && _transportId != null)
            {
                if (_mediaSessionId != 0)
                {
                    try
                    {
                        await RequestAsync(_transportId, MediaNamespace, new JsonObject { ["type"] = "STOP", ["mediaSessionId"] = _mediaSessionId }, CommandTimeout);
                    }
                    catch (InvalidOperationException ex)
                    {
                        // A finished track has no media session left; stopping the receiver app below ends it all.
                        _logger.Log("Cast media stop was refused.", ex);
                    }
                }

                // If this throws, the finally block still disconnects, and the exception reaches
                // the caller.
                await RequestAsync(ReceiverId, ReceiverNamespace, new JsonObject { ["type"] = "STOP", ["sessionId"] = _sessionId }, CommandTimeout);
            }
        }
        finally
        {
            // Runs even when the device refused or timed out, so the local state is always
            // cleared.
            Disconnect();
            _gate.Release();
        }
    }

    /// <summary>
    /// Starts FFmpeg writing a temp MP4 and waits outside the gate, for a first chunk when early or
    /// for the whole file otherwise. It then serves the output through LoadAsync, marked as growing
    /// while FFmpeg still runs.
    /// </summary>
    private async Task CastTranscodedAsync(CastDevice device, MediaItem item, bool early)
    {
        var ffmpeg = ThumbnailService.FindFfmpeg() ?? throw new InvalidOperationException(ThumbnailService.FfmpegMissingMessage);
        var cancel = new CancellationTokenSource();
        // The new token becomes current and the previous transcode, if any, is cancelled.
        Interlocked.Exchange(ref _transcode, cancel)?.Cancel();
        // A fresh GUID per cast keeps an earlier output still being deleted from clashing with
        // this one.
        var output = Path.Combine(Path.GetTempPath(), "MelmeDor-cast-" + Guid.NewGuid().ToString("N") + ".mp4");
        var start = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        // The first video stream and the optional first audio stream are kept; the trailing "?"
        // lets files without audio through. The video is scaled down to at most 1920x1080, keeping
        // its aspect ratio and even sizes. Early mode writes fragments behind an empty moov so the
        // file plays while it grows; full mode moves the moov to the front after encoding. Each
        // ArgumentList entry reaches FFmpeg as one argument, so paths with spaces need no quoting.
        foreach (var argument in new[] { "-hide_banner", "-nostdin", "-y", "-i", item.FilePath, "-map", "0:v:0", "-map", "0:a:0?",
                     "-vf", "scale='min(1920,iw)':'min(1080,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2",
                     "-c:v", "libx264", "-preset", early ? "ultrafast" : "veryfast", "-profile:v", "high", "-level:v", "4.1",
                     "-pix_fmt", "yuv420p", "-c:a", "aac", "-ac", "2",
                     "-movflags", early ? "frag_keyframe+empty_moov+default_base_moof" : "+faststart", "-f", "mp4", output })
        {
            start.ArgumentList.Add(argument);
        }

        var process = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg could not be started.");
        // stderr is drained concurrently; otherwise FFmpeg could stall on a full pipe.
        var errors = process.StandardError.ReadToEndAsync();
        // A stop or a new cast ends this transcode: FFmpeg is killed and its output removed once it has exited.
        cancel.Token.Register(() =>
        {
            try { process.Kill(true); } catch { }
            // The file is deleted only after FFmpeg has exited, because until then FFmpeg still
            // has it open.
            _ = process.WaitForExitAsync().ContinueWith(_ => { try { File.Delete(output); } catch { } });
        });

        try
        {
            if (early)
            {
                // About two megabytes of fragments let the receiver start; a short video may finish before that.
                while (!process.HasExited && (!File.Exists(output) || new FileInfo(output).Length < 2_000_000))
                {
                    await Task.Delay(500, cancel.Token);
                }
            }
            else
            {
                await process.WaitForExitAsync(cancel.Token);
            }

            // Makes sure a cancel that arrived just as FFmpeg exited is not missed.
            cancel.Token.ThrowIfCancellationRequested();
            // In early mode FFmpeg may still be running, and its exit code can only be read after
            // it exits.
            if (process.HasExited && process.ExitCode != 0)
            {
                // FFmpeg's last stderr line usually names the error, so only that line is kept.
                var error = (await errors).Trim().Split('\n').LastOrDefault();
                throw new InvalidOperationException("FFmpeg could not convert the video for casting: " + error);
            }

            // The growing check stays true while FFmpeg runs. On success the token stays in
            // _transcode, so the next cast or Stop kills FFmpeg and deletes the file.
            await LoadAsync(device, item, new ServedFile(output, null, "video/mp4", early ? () => !process.HasExited : null), null);
        }
        catch
        {
            // A failed conversion or a refused stream leaves no FFmpeg running and no file behind.
            if (Interlocked.CompareExchange(ref _transcode, null, cancel) == cancel)
            {
                cancel.Cancel();
            }

            throw;
        }
    }

    /// <summary>
    /// Holds the gate for the whole exchange so two casts never interleave their LAUNCH, CONNECT
    /// and LOAD on one connection.
    /// </summary>
    private async Task LoadAsync(CastDevice device, MediaItem item, ServedFile file, ServedFile? cover)
    {
        await _gate.WaitAsync();
        try
        {
            // Keeps the connection when the host and port match; otherwise the old session and
            // served files are dropped.
            await ConnectAsync(device);
            if (_transportId == null)
            {
                var status = await RequestAsync(ReceiverId, ReceiverNamespace, new JsonObject { ["type"] = "LAUNCH", ["appId"] = DefaultMediaReceiver }, CommandTimeout);
                // Right after LAUNCH no session id is known yet, so the app is found by its app
                // id.
                var app = FindApp(status, null) ?? throw new InvalidOperationException("The cast device did not start its media receiver.");
                _sessionId = (string?)app["sessionId"];
                _transportId = (string?)app["transportId"] ?? throw new InvalidOperationException("The media receiver gave no transport id.");
                // The media namespace accepts requests only after this virtual connection to the
                // app's transport is opened.
                await SendAsync(_transportId, ConnectionNamespace, new JsonObject { ["type"] = "CONNECT" });
            }

            // Only the files of this cast are reachable; the previous cast's links stop working.
            var baseUrl = StartHttpServer();
            _served.Clear();
            // A random token plus the source extension, such as a hex GUID followed by ".mkv"; for
            // a transcode the extension is the original file's even though MP4 is served.
            var mediaToken = Guid.NewGuid().ToString("N") + Path.GetExtension(item.FilePath);
            _served[mediaToken] = file;
            var metadata = new JsonObject
            {
                ["metadataType"] = item.MediaType switch { MediaType.Music => 3, MediaType.Photo => 4, _ => 1 },
                ["title"] = item.DisplayTitle
            };
            if (item.MediaType == MediaType.Music)
            {
                metadata["artist"] = item.DisplayArtist;
                metadata["albumName"] = item.Album;
            }

            // Only music casts get a cover; the transcode paths pass null.
            if (cover != null)
            {
                var coverToken = Guid.NewGuid().ToString("N");
                _served[coverToken] = cover;
                metadata["images"] = new JsonArray(new JsonObject { ["url"] = baseUrl + coverToken });
            }

            var load = new JsonObject
            {
                ["type"] = "LOAD",
                ["sessionId"] = _sessionId,
                ["autoplay"] = true,
                ["currentTime"] = 0,
                ["media"] = new JsonObject
                {
                    ["contentId"] = baseUrl + mediaToken,
                    ["contentType"] = file.ContentType,
                    ["streamType"] = "BUFFERED",
                    ["metadata"] = metadata
                }
            };
            var reply = await RequestAsync(_transportId, MediaNamespace, load, LoadTimeout);
            // The media session id comes from the first status entry, or 0 when the reply has
            // none, which leaves Play and Pause refusing.
            _mediaSessionId = (int?)reply["status"]?.AsArray().FirstOrDefault()?["mediaSessionId"] ?? 0;
            // Set only after LOAD succeeded; a failed LOAD throws before reaching this line.
            CurrentDevice = device;
            IsCasting = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendMediaCommandAsync(string type)
    {
        await _gate.WaitAsync();
        try
        {
            // Either id is missing when nothing has been loaded, or after the device ended the
            // session.
            if (_transportId == null || _mediaSessionId == 0)
            {
                throw new InvalidOperationException("Nothing is being cast.");
            }

            await RequestAsync(_transportId, MediaNamespace, new JsonObject { ["type"] = type, ["mediaSessionId"] = _mediaSessionId }, CommandTimeout);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called before any await in CastAsync, per the note there.
    /// </summary>
    private ServedFile GetCover(MediaItem item)
    {
        var path = _albumCovers.GetCoverPath(item);
        var contentType = _albumCovers.GetCoverContentType(item);
        // Without a cover file in the album folder the generic cover's bytes are served.
        return path.Length > 0
            ? new ServedFile(path, null, contentType, null)
            : new ServedFile(null, _albumCovers.LoadCoverBytes(item), contentType, null);
    }

    private static string GetContentType(string path)
    {
        // The extension is matched case-insensitively; anything unlisted is sent as
        // application/octet-stream.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".flac" => "audio/flac",
            ".aac" => "audio/aac",
            ".m4a" => "audio/mp4",
            ".ogg" => "audio/ogg",
            ".mp4" => "video/mp4",
            ".webm" => "video/webm",
            ".mkv" => "video/x-matroska",
            ".avi" => "video/x-msvideo",
            ".mov" => "video/quicktime",
            ".wmv" => "video/x-ms-wmv",
            _ => "application/octet-stream"
        };
    }

    private async Task ConnectAsync(CastDevice device)
    {
        // An open stream to the same host and port is reused as is.
        if (_stream != null && _connectedDevice?.Host == device.Host && _connectedDevice.Port == device.Port)
        {
            return;
        }

        Disconnect();
        var client = new TcpClient();
        try
        {
            // One 10-second budget covers both the TCP connect and the TLS handshake.
            using var timeout = new CancellationTokenSource(CommandTimeout);
            await client.ConnectAsync(device.Host, device.Port, timeout.Token);
            // Cast devices present a self-signed certificate, so there is no authority to check it against.
            var stream = new SslStream(client.GetStream(), false);
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = device.Host,
                RemoteCertificateValidationCallback = (_, _, _, _) => true
            }, timeout.Token);
            // The fields are set only after the handshake succeeds. On failure the client is
            // disposed and the fields stay null, since Disconnect cleared them above.
            _client = client;
            _stream = stream;
            _connectedDevice = device;
        }
        catch
        {
            client.Dispose();
            throw;
        }

        // Both loops are bound to this stream instance and stop acting once _stream points
        // elsewhere.
        _ = ReadLoopAsync(_stream);
        _ = HeartbeatLoopAsync(_stream);
        // The platform-level virtual connection has to be opened before any receiver request is
        // sent.
        await SendAsync(ReceiverId, ConnectionNamespace, new JsonObject { ["type"] = "CONNECT" });
    }

    /// <summary>
    /// Closes the connection and clears the cast state; the served files go with it.
    /// </summary>
    private void Disconnect()
    {
        var stream = _stream;
        // Clearing _stream first makes both loops see that their stream is no longer current.
        _stream = null;
        _client?.Dispose();
        _client = null;
        _connectedDevice = null;
        stream?.Dispose();
        // Waiters fail at once with an IOException instead of running into their timeout.
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var waiter))
            {
                waiter.TrySetException(new IOException("The connection to the cast device was closed."));
            }
        }

        _served.Clear();
        // Stopping the listener makes its accept loop end.
        _http?.Stop();
        _http = null;
        EndSession();
    }

    /// <summary>
    /// Keeps the connection but forgets the receiver session, so the next LoadAsync launches the
    /// app again.
    /// </summary>
    private void EndSession()
    {
        _sessionId = null;
        _transportId = null;
        _mediaSessionId = 0;
        IsCasting = false;
        CurrentDevice = null;
    }

    private async Task ReadLoopAsync(SslStream stream)
    {
        try
        {
            var header = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                // Each frame is a 4-byte big-endian length followed by that many bytes of
                // CastMessage.
                var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
                await stream.ReadExactlyAsync(body);
                var (source, ns, payload) = Decode(body);
                // Frames with no string payload are skipped.
                if (payload.Length == 0)
                {
                    continue;
                }

                var message = JsonNode.Parse(payload);
                var type = (string?)message?["type"];
                // Messages still arriving on a stream that has been replaced are ignored.
                if (message == null || _stream != stream)
                {
                    continue;
                }

                if (ns == HeartbeatNamespace && type == "PING")
                {
                    // Answering the device's PING keeps it from closing the connection.
                    await SendAsync(source, HeartbeatNamespace, new JsonObject { ["type"] = "PONG" });
                }
                else if (message["requestId"] is JsonValue id && _pending.TryRemove((int)id, out var waiter))
                {
                    waiter.TrySetResult(message);
                }
                else if (_sessionId != null && ((ns == ConnectionNamespace && type == "CLOSE" && source == _transportId) ||
                                                (type == "RECEIVER_STATUS" && FindApp(message, _sessionId) == null)))
                {
                    // The device ended the receiver app (another sender took over, or its own controls stopped it).
                    _logger.Log("The cast device ended the media session.");
                    EndSession();
                }
            }
        }
        catch (Exception ex)
        {
            // Only the loop of the current stream disconnects; a loop whose stream was already
            // replaced ends quietly.
            if (_stream == stream)
            {
                _logger.Log("The connection to the cast device was lost.", ex);
                Disconnect();
            }
        }
    }

    private async Task HeartbeatLoopAsync(SslStream stream)
    {
        try
        {
            // Sends a PING every 5 seconds for as long as this stream is the current one.
            while (_stream == stream)
            {
                await SendAsync(ReceiverId, HeartbeatNamespace, new JsonObject { ["type"] = "PING" });
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
        catch
        {
            // The read loop notices a broken connection and clears the state.
        }
    }

    /// <summary>
    /// With a null sessionId it matches by app id, after LAUNCH; otherwise by session id, to tell
    /// whether our app still runs. It returns null when the status has no application list.
    /// </summary>
    private static JsonNode? FindApp(JsonNode status, string? sessionId)
    {
        return status["status"]?["applications"]?.AsArray().FirstOrDefault(app =>
            sessionId == null ? (string?)app?["appId"] == DefaultMediaReceiver : (string?)app?["sessionId"] == sessionId);
    }

    /// <summary>
    /// Sends a request and waits for the reply with its requestId. Anything but a status reply (LOAD_FAILED,
    /// INVALID_REQUEST, LAUNCH_ERROR...) throws, and so does a device that does not answer in time.
    /// </summary>
    private async Task<JsonNode> RequestAsync(string destination, string ns, JsonObject message, TimeSpan timeout)
    {
        var id = Interlocked.Increment(ref _requestId);
        message["requestId"] = id;
        // With asynchronous continuations, the read loop does not run the caller's code when it
        // completes a waiter.
        var waiter = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the send, so even an instant reply finds it.
        _pending[id] = waiter;
        try
        {
            await SendAsync(destination, ns, message);
            var reply = await waiter.Task.WaitAsync(timeout);
            var type = (string?)reply["type"];
            if (type is not ("RECEIVER_STATUS" or "MEDIA_STATUS"))
            {
                // TrimEnd drops the trailing space left when the reply has no reason.
                throw new InvalidOperationException($"The cast device answered {message["type"]} with {type} {reply["reason"]}".TrimEnd());
            }

            return reply;
        }
        catch (TimeoutException)
        {
            // The timeout is rethrown with the request type in its message.
            throw new TimeoutException($"The cast device did not answer {message["type"]} in time.");
        }
        finally
        {
            // Always removed, whether the request succeeded, failed or timed out.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Builds the whole frame in memory: four placeholder bytes, then CastMessage fields 1 to 6 in
    /// protobuf wire format, then the length written over the placeholder. For example, a 120-byte
    /// message gives a 124-byte frame whose header says 120.
    /// </summary>
    private async Task SendAsync(string destination, string ns, JsonObject message)
    {
        // Captures the stream once, so a concurrent Disconnect cannot swap it between building and
        // writing the frame.
        var stream = _stream ?? throw new IOException("The cast device is not connected.");
        using var buffer = new MemoryStream();
        buffer.Write(new byte[4]);
        var output = new CodedOutputStream(buffer, true);
        output.WriteTag(1, WireFormat.WireType.Varint);
        output.WriteEnum(0); // protocol_version CASTV2_1_0
        output.WriteTag(2, WireFormat.WireType.LengthDelimited);
        output.WriteString(SenderId);
        output.WriteTag(3, WireFormat.WireType.LengthDelimited);
        output.WriteString(destination);
        output.WriteTag(4, WireFormat.WireType.LengthDelimited);
        output.WriteString(ns);
        output.WriteTag(5, WireFormat.WireType.Varint);
        output.WriteEnum(0); // payload_type STRING
        output.WriteTag(6, WireFormat.WireType.LengthDelimited);
        output.WriteString(message.ToJsonString());
        // Flush moves the coded bytes into the buffer before ToArray reads them.
        output.Flush();
        var frame = buffer.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length - 4);
        await _writeLock.WaitAsync();
        try
        {
            await stream.WriteAsync(frame);
            await stream.FlushAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Only the source, namespace and string payload are read, and every other field is skipped. A
    /// missing field stays an empty string; ReadTag returns 0 at the end of the body.
    /// </summary>
    private static (string Source, string Namespace, string Payload) Decode(byte[] body)
    {
        var input = new CodedInputStream(body);
        string source = "", ns = "", payload = "";
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            switch (WireFormat.GetTagFieldNumber(tag))
            {
                case 2: source = input.ReadString(); break;
                case 4: ns = input.ReadString(); break;
                case 6: payload = input.ReadString(); break;
                default: input.SkipLastField(); break;
            }
        }

        return (source, ns, payload);
    }

    /// <summary>
    /// Listens on this PC's address on the interface that reaches the device, the local end of the cast connection.
    /// </summary>
    private string StartHttpServer()
    {
        // The local end of the cast TCP connection is an address the device can already reach.
        var address = ((IPEndPoint)_client!.Client.LocalEndPoint!).Address;
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // A listener on the same address is reused; port 0 lets the system pick a free port.
        if (_http == null || !((IPEndPoint)_http.LocalEndpoint).Address.Equals(address))
        {
            _http?.Stop();
            _http = new TcpListener(address, 0);
            _http.Start();
            _ = AcceptLoopAsync(_http);
        }

        // The URL is the listener's address and port plus a slash; LoadAsync appends the tokens.
        return $"http://{_http.LocalEndpoint}/";
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true)
            {
                // Each connection is served without being awaited, so the device can run several
                // range requests at once.
                _ = ServeAsync(await listener.AcceptTcpClientAsync());
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The listener was stopped.
        }
    }

    /// <summary>
    /// Answers one GET or HEAD with the whole file or the asked byte range. A file FFmpeg is still writing is sent
    /// to its end as it grows, without a length.
    /// </summary>
    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // The reader leaves the network stream open, because the response is written to
                // that same stream.
                using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                // The request line splits into method, path and version; only the first two are
                // used.
                var request = (await reader.ReadLineAsync() ?? "").Split(' ');
                string? range = null;
                // Headers are read up to the blank line, and only Range is kept.
                for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                {
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                    {
                        range = line[6..].Trim();
                    }
                }

                // A malformed request line or an unknown token gets a 404, which includes links
                // from an earlier cast.
                if (request.Length < 2 || !_served.TryGetValue(request[1].TrimStart('/'), out var file))
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }

                // Sharing ReadWrite and Delete lets FFmpeg keep writing and the cleanup delete the
                // file while it is being served.
                await using Stream content = file.Bytes != null
                    ? new MemoryStream(file.Bytes)
                    : new FileStream(file.Path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var head = $"Content-Type: {file.ContentType}\r\nConnection: close\r\n";
                // The length is taken when the file is opened; by default the whole file, 0 to
                // length-1, is sent.
                long length = content.Length, start = 0, end = length - 1;
                // A growing file gets neither a length nor ranges; closing the connection marks
                // the end of the body.
                if (file.Growing != null)
                {
                    head = "HTTP/1.1 200 OK\r\n" + head;
                }
                else if (range != null && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first range is honoured. On a 1000-byte file, "bytes=500-" gives
                    // 500-999, "bytes=-200" gives 800-999, and "bytes=0-4999" is clamped to 0-999.
                    var bounds = range[6..].Split(',')[0].Split('-');
                    if (bounds[0].Length == 0)
                    {
                        start = Math.Max(0, length - long.Parse(bounds[1]));
                    }
                    else
                    {
                        start = long.Parse(bounds[0]);
                        end = bounds[1].Length == 0 ? end : Math.Min(end, long.Parse(bounds[1]));
                    }

                    // For example, "bytes=1200-" on a 1000-byte file gives start 1200 past end
                    // 999, so the answer is 416.
                    if (start > end)
                    {
                        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */{length}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                        return;
                    }

                    head = $"HTTP/1.1 206 Partial Content\r\n{head}Accept-Ranges: bytes\r\nContent-Range: bytes {start}-{end}/{length}\r\nContent-Length: {end - start + 1}\r\n";
                }
                else
                {
                    head = $"HTTP/1.1 200 OK\r\n{head}Accept-Ranges: bytes\r\nContent-Length: {length}\r\n";
                }

                await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "\r\n"));
                // HEAD gets the headers only.
                if (request[0] == "HEAD")
                {
                    return;
                }

                content.Position = start;
                var buffer = new byte[81920];
                // A growing file is copied with no limit until FFmpeg exits and its end is
                // reached.
                var remaining = file.Growing != null ? long.MaxValue : end - start + 1;
                while (remaining > 0)
                {
                    // Checked before the read, so a zero read that follows FFmpeg's exit loops
                    // once more and picks up the last bytes before stopping.
                    var growing = file.Growing?.Invoke() == true;
                    // Each read is capped by both the buffer and the bytes left in the range.
                    var read = await content.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
                    if (read == 0)
                    {
                        if (!growing)
                        {
                            break;
                        }

                        await Task.Delay(200);
                        continue;
                    }

                    await stream.WriteAsync(buffer.AsMemory(0, read));
                    remaining -= read;
                }
            }
            catch (Exception ex)
            {
                // Receivers often drop a connection once they have buffered enough.
                _logger.Log("Cast file request ended early.", ex);
            }
        }
    }

    private async Task<List<CastDevice>> DiscoverCoreAsync(TimeSpan timeout)
    {
        // Only IPv4 addresses on non-loopback interfaces that are up are searched.
        var interfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .ToList();
        var found = new ConcurrentDictionary<string, CastDevice>();
        // One timeout bounds the whole search: mDNS listening and every port probe.
        using var stop = new CancellationTokenSource(timeout);
        var tasks = interfaces.Select(address => QueryMdnsAsync(address.Address, found, stop.Token)).ToList();
        foreach (var address in interfaces)
        {
            // The scan covers the /24 around the address; larger subnets would take too long to sweep.
            var prefix = address.Address.GetAddressBytes();
            // For an address ending in .23, hosts .1 to .254 are probed, all but .23.
            for (var host = 1; host < 255; host++)
            {
                if (host != prefix[3])
                {
                    tasks.Add(ProbeCastPortAsync(new IPAddress(new[] { prefix[0], prefix[1], prefix[2], (byte)host }), found, stop.Token));
                }
            }
        }

        // The mDNS tasks only end when the timeout cancels them, so discovery always takes the
        // full timeout.
        await Task.WhenAll(tasks);
        _logger.Log($"Cast discovery tried mDNS and a Cast-port scan on {string.Join(", ", interfaces.Select(address => address.Address))}; found {found.Count} device(s).");
        // Results are keyed by host: an mDNS answer overwrites a scan hit with its real name and
        // port, while a scan hit never replaces an mDNS entry.
        return found.Values.OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Sends one mDNS PTR question for _googlecast._tcp.local from the given interface and reads the answers: the
    /// friendly name from the TXT "fn" entry, the port from SRV, the host from the answering address.
    /// </summary>
    private async Task QueryMdnsAsync(IPAddress local, ConcurrentDictionary<string, CastDevice> found, CancellationToken token)
    {
        try
        {
            // Binding to this address and setting the multicast interface sends the query out of
            // this interface.
            using var udp = new UdpClient(new IPEndPoint(local, 0));
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
            // A 12-byte DNS header: id 0, flags 0, one question, no records.
            var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in new[] { "_googlecast", "_tcp", "local" })
            {
                query.Add((byte)label.Length);
                query.AddRange(Encoding.ASCII.GetBytes(label));
            }

            // The name ends with a zero byte, followed by query type 12 (PTR) and class 1 (IN).
            query.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            await udp.SendAsync(query.ToArray(), new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353), token);
            // Answers are read until the token is cancelled; that cancellation is caught below and
            // ends the query quietly.
            while (true)
            {
                var answer = await udp.ReceiveAsync(token);
                var device = ReadMdnsAnswer(answer.Buffer, answer.RemoteEndPoint.Address.ToString());
                if (device != null)
                {
                    found[device.Host] = device;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.Log("Chromecast mDNS discovery failed on " + local, ex);
        }
    }

    private static CastDevice? ReadMdnsAnswer(byte[] packet, string host)
    {
        // Answer, authority and additional records are counted together from header bytes 6 to 11.
        var records = ((packet[6] << 8) | packet[7]) + ((packet[8] << 8) | packet[9]) + ((packet[10] << 8) | packet[11]);
        var position = 12;
        for (var question = (packet[4] << 8) | packet[5]; question > 0; question--)
        {
            // Each question is a name followed by 4 bytes of type and class.
            position = SkipName(packet, position) + 4;
        }

        int? port = null;
        var name = "";
        for (; records > 0; records--)
        {
            position = SkipName(packet, position);
            var type = (packet[position] << 8) | packet[position + 1];
            // After the name come type (2), class (2), TTL (4) and data length (2), which makes
            // the 10 bytes skipped below.
            var length = (packet[position + 8] << 8) | packet[position + 9];
            position += 10;
            if (type == 33)
            {
                // SRV data starts with priority and weight, 2 bytes each, so the port sits at
                // offset 4.
                port = (packet[position + 4] << 8) | packet[position + 5];
            }
            else if (type == 16)
            {
                // TXT data is a run of length-prefixed strings, and an entry starting with "fn="
                // holds the friendly name.
                for (var entry = position; entry < position + length; entry += packet[entry] + 1)
                {
                    var text = Encoding.UTF8.GetString(packet, entry + 1, packet[entry]);
                    if (text.StartsWith("fn=", StringComparison.Ordinal))
                    {
                        name = text[3..];
                    }
                }
            }

            position += length;
        }

        // A packet without an SRV record yields no device; without a name the answering address is
        // used.
        return port == null ? null : new CastDevice { Name = name.Length > 0 ? name : "Chromecast " + host, Host = host, Port = port.Value };
    }

    private static int SkipName(byte[] packet, int position)
    {
        while (packet[position] != 0)
        {
            // Both top bits set mark a compression pointer, which ends the name in 2 bytes;
            // otherwise labels run up to a zero byte.
            if ((packet[position] & 0xC0) == 0xC0)
            {
                return position + 2;
            }

            position += packet[position] + 1;
        }

        return position + 1;
    }

    private static async Task ProbeCastPortAsync(IPAddress address, ConcurrentDictionary<string, CastDevice> found, CancellationToken token)
    {
        try
        {
            using var client = new TcpClient();
            // Any device that accepts a connection on the Cast port counts as found; the port is
            // not read here.
            await client.ConnectAsync(address, 8009, token);
            // TryAdd never overwrites a device that mDNS has already reported.
            found.TryAdd(address.ToString(), new CastDevice { Name = "Chromecast " + address, Host = address.ToString() });
        }
        catch
        {
            // Nothing listens there, or the time is up.
        }
    }

    /// <summary>
    /// A file from disk uses Path, generated bytes use Bytes, and Growing is set only while FFmpeg
    /// is still writing the file.
    /// </summary>
    private sealed record ServedFile(string? Path, byte[]? Bytes, string ContentType, Func<bool>? Growing);
}
