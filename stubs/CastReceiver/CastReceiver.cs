// Stand-in for a Chromecast device (no device is rebuilt here), for CastService's tests. It listens on 127.0.0.1 only
// and speaks the Cast v2 channel: TLS with a self-signed certificate it makes itself, each message a 4-byte big-endian
// length and a protobuf CastMessage carrying JSON. It handles CONNECT, PING/PONG, LAUNCH and STOP of the Default Media
// Receiver, and LOAD, PLAY, PAUSE and STOP of media. For LOAD it fetches the media URL and the cover image URLs the
// way a device does, and answers with a PLAYING status for content types a Chromecast plays, LOAD_FAILED otherwise.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Google.Protobuf;

namespace Stubs;

public sealed class CastReceiver : IDisposable
{
    private const string DefaultMediaReceiver = "CC1AD845";
    private const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
    private const string MediaNamespace = "urn:x-cast:com.google.cast.media";
    private static readonly string[] PlayableTypes =
    {
        "image/jpeg", "image/png", "image/gif", "image/bmp", "image/webp", "audio/mpeg", "audio/mp4", "audio/aac",
        "audio/ogg", "audio/wav", "audio/flac", "audio/webm", "video/mp4", "video/webm"
    };

    /// <summary>
    /// Port 0 takes any free loopback port, which the Port property reads back; a real Cast device
    /// listens on the fixed port 8009.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate;
    private readonly HttpClient _http = new();
    private readonly CancellationTokenSource _closing = new();
    private string? _sessionId;
    private int _mediaSessionId;

    public CastReceiver()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Cast receiver stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        _certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>IDLE, PLAYING or PAUSED.</summary>
    public string PlayerState { get; private set; } = "IDLE";

    public bool AppRunning => _sessionId != null;

    /// <summary>The media object of the last LOAD that played.</summary>
    public JsonNode? Media { get; private set; }

    /// <summary>What the receiver fetched, by URL (the first 64 KiB of each).</summary>
    public ConcurrentDictionary<string, byte[]> Fetched { get; } = new();

    private string TransportId => "web-" + _sessionId;

    /// <summary>
    /// Stops listening and drops the open connections, as a device that is switched off.
    /// </summary>
    public void Dispose()
    {
        _closing.Cancel();
        _listener.Stop();
        _http.Dispose();
        _certificate.Dispose();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                _ = ServeAsync(await _listener.AcceptTcpClientAsync());
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        using (_closing.Token.Register(client.Dispose))
        {
            try
            {
                await using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(_certificate);
                var length = new byte[4];
                // This loop only ever answers. Unlike a real device, the stub sends no PINGs of
                // its own and never closes a connection that has gone quiet.
                while (true)
                {
                    await tls.ReadExactlyAsync(length);
                    var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                    await tls.ReadExactlyAsync(frame);
                    // Every text field of a CastMessage by number: 2 source, 3 destination, 4 namespace, 6 payload.
                    var fields = new Dictionary<int, string>();
                    var input = new CodedInputStream(frame);
                    for (var tag = input.ReadTag(); tag != 0; tag = input.ReadTag())
                    {
                        if (WireFormat.GetTagWireType(tag) == WireFormat.WireType.LengthDelimited)
                        {
                            fields[WireFormat.GetTagFieldNumber(tag)] = input.ReadString();
                        }
                        else
                        {
                            input.SkipLastField();
                        }
                    }

                    var message = JsonNode.Parse(fields[6])!;
                    var reply = await HandleAsync(fields[3], fields[4], message);
                    if (reply != null)
                    {
                        if (message["requestId"] is JsonNode requestId)
                        {
                            reply["requestId"] = requestId.DeepClone();
                        }

                        await SendAsync(tls, fields[3], fields[2], fields[4], reply.ToJsonString());
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
            {
                // The sender closed the connection.
            }
        }
    }

    private async Task<JsonObject?> HandleAsync(string destination, string ns, JsonNode message)
    {
        var type = (string?)message["type"];
        // Media commands go to the launched app's transport; anything else addressed there is not delivered.
        if (ns == MediaNamespace && (_sessionId == null || destination != TransportId))
        {
            return null;
        }

        switch (type)
        {
            // The PONG goes back on whatever namespace the PING arrived on. A real device uses the
            // heartbeat namespace urn:x-cast:com.google.cast.tp.heartbeat for both messages.
            case "PING":
                return new JsonObject { ["type"] = "PONG" };
            case "LAUNCH" when (string?)message["appId"] != DefaultMediaReceiver:
                return new JsonObject { ["type"] = "LAUNCH_ERROR", ["reason"] = "NOT_FOUND" };
            case "LAUNCH":
                _sessionId ??= Guid.NewGuid().ToString("N");
                return ReceiverStatus();
            case "STOP" when ns == ReceiverNamespace:
                if ((string?)message["sessionId"] != _sessionId)
                {
                    return new JsonObject { ["type"] = "INVALID_REQUEST", ["reason"] = "INVALID_SESSION_ID" };
                }

                _sessionId = null;
                Media = null;
                PlayerState = "IDLE";
                return ReceiverStatus();
            case "LOAD":
                return await LoadAsync(message["media"]!);
            case "PLAY" or "PAUSE" or "STOP":
                if (Media == null || (int?)message["mediaSessionId"] != _mediaSessionId)
                {
                    return new JsonObject { ["type"] = "INVALID_REQUEST", ["reason"] = "INVALID_MEDIA_SESSION_ID" };
                }

                PlayerState = type == "PLAY" ? "PLAYING" : type == "PAUSE" ? "PAUSED" : "IDLE";
                return MediaStatus();
            // GET_STATUS also falls through to here and gets no reply, whereas a real device
            // answers it with a RECEIVER_STATUS or MEDIA_STATUS message.
            default:
                // CONNECT and CLOSE of virtual connections need no answer.
                return null;
        }
    }

    private async Task<JsonObject> LoadAsync(JsonNode media)
    {
        var urls = new[] { (string?)media["contentId"] }
            .Concat(media["metadata"]?["images"]?.AsArray().Select(image => (string?)image?["url"]) ?? Array.Empty<string?>());
        try
        {
            foreach (var url in urls)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Range = new RangeHeaderValue(0, 65535);
                using var response = await _http.SendAsync(request);
                Fetched[url!] = await response.EnsureSuccessStatusCode().Content.ReadAsByteArrayAsync();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            return new JsonObject { ["type"] = "LOAD_FAILED", ["reason"] = "MEDIA_NOT_REACHABLE" };
        }

        if (!PlayableTypes.Contains((string?)media["contentType"]))
        {
            return new JsonObject { ["type"] = "LOAD_FAILED", ["reason"] = "UNSUPPORTED_MEDIA_TYPE" };
        }

        _mediaSessionId++;
        Media = media.DeepClone();
        PlayerState = "PLAYING";
        return MediaStatus();
    }

    private JsonObject ReceiverStatus()
    {
        var applications = new JsonArray();
        if (_sessionId != null)
        {
            applications.Add(new JsonObject
            {
                ["appId"] = DefaultMediaReceiver,
                ["displayName"] = "Default Media Receiver",
                ["sessionId"] = _sessionId,
                ["transportId"] = TransportId
            });
        }

        return new JsonObject { ["type"] = "RECEIVER_STATUS", ["status"] = new JsonObject { ["applications"] = applications } };
    }

    private JsonObject MediaStatus()
    {
        return new JsonObject
        {
            ["type"] = "MEDIA_STATUS",
            ["status"] = new JsonArray(new JsonObject
            {
                ["mediaSessionId"] = _mediaSessionId,
                ["playerState"] = PlayerState,
                ["media"] = Media?.DeepClone()
            })
        };
    }

    private static async Task SendAsync(Stream tls, string source, string destination, string ns, string payload)
    {
        var message = new MemoryStream();
        var output = new CodedOutputStream(message, true);
        // protocol_version and payload_type are required in the proto2 schema; 0 is CASTV2_1_0 and STRING.
        output.WriteTag(1, WireFormat.WireType.Varint);
        output.WriteEnum(0);
        foreach (var (field, text) in new[] { (2, source), (3, destination), (4, ns) })
        {
            output.WriteTag(field, WireFormat.WireType.LengthDelimited);
            output.WriteString(text);
        }

        output.WriteTag(5, WireFormat.WireType.Varint);
        output.WriteEnum(0);
        output.WriteTag(6, WireFormat.WireType.LengthDelimited);
        output.WriteString(payload);
        output.Flush();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, (int)message.Length);
        await tls.WriteAsync(length);
        await tls.WriteAsync(message.ToArray());
    }
}
