/*
 * Keeps a per-user, encrypted record of license activation and of a time-limited demo, and turns
 * it into an ActivationSnapshot for callers. Every public entry point follows the same path.
 * LoadState reads and decrypts the state file. The method then adjusts the state, sometimes
 * posting the credentials through ValidateOnlineAsync. SaveState writes it back, and ToSnapshot
 * derives the flags callers see. Three clocks drive the result: a 30-day interval between online
 * checks, a 14-day offline grace for activated devices, and a 14-day demo that runs whenever the
 * device is not cleanly activated. Apart from the HTTP client, the file is the only state carried
 * between calls.
 */
using System.Net.Http;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class ActivationService
{
    /// <summary>
    /// Credentials are sent here as a form POST, and the reply is read as JSON into
    /// ActivationResponse.
    /// </summary>
    private const string ActivationUrl = "https://activation.example/api/activate.php";
    /// <summary>
    /// Days a successful online check stays valid; until then the due checks skip the network.
    /// Example: a check on day 0 makes the next online check happen on or after day 30.
    /// </summary>
    private const int CheckIntervalDays = 30;
    /// <summary>
    /// Days an activated device stays activated while the server cannot be reached, counted from
    /// the first failed check stored in GraceStartedUtc.
    /// </summary>
    private const int GracePeriodDays = 14;
    /// <summary>
    /// Length of the demo, counted from DemoStartedUtc; UpdateDemoTrialState ends it once this many
    /// days have passed.
    /// </summary>
    private const int DemoTrialDays = 14;
    private const string DemoExpiredMessage = "Your MelmeDor demo period has ended. Please purchase MelmeDor Pro or enter your license to continue. Visit https://www.store.example to purchase.";
    /// <summary>
    /// Optional entropy passed to ProtectedData; decryption needs the same bytes, so changing them
    /// makes every existing state file unreadable and LoadState falls back to a fresh state.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelmeDor.Activation.State.v1");
    private readonly ErrorLogger _logger;
    /// <summary>
    /// State lives in one encrypted file beside the executable; BackupManager copies and restores
    /// the same file name.
    /// </summary>
    private readonly string _path = Path.Combine(AppContext.BaseDirectory, ".mnstate");
    /// <summary>
    /// One client is reused for every check; its 20-second timeout applies to all requests, and the
    /// startup check adds a shorter cap of its own.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    public ActivationService(ErrorLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Read-only view: ToSnapshot may start or expire the demo in memory, but nothing is saved, so
    /// a demo start seen here is not kept until a saving call runs.
    /// </summary>
    public ActivationSnapshot Current => ToSnapshot(LoadState());

    /// <summary>
    /// Loads, advances the demo clock and saves, so the first call on an unactivated device fixes
    /// the demo start in the file.
    /// </summary>
    public ActivationSnapshot CheckDemoTrial()
    {
        var state = LoadState();
        UpdateDemoTrialState(state);
        SaveState(state);
        return ToSnapshot(state);
    }

    /// <summary>
    /// Order matters. The demo is updated first, so an expired demo on an unactivated device
    /// returns without any network call. Missing credentials, a device that is not activated, and a
    /// valid check within the last 30 days each return early after saving. Only an activated device
    /// whose last valid check is missing or 30 or more days old reaches the server.
    /// </summary>
    public async Task<ActivationSnapshot> CheckIfDueOnStartupAsync(CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        UpdateDemoTrialState(state);
        if (!state.IsActivated && ToSnapshot(state).IsDemoTrialExpired)
        {
            SaveState(state);
            return ToSnapshot(state);
        }

        if (string.IsNullOrWhiteSpace(state.Email) || string.IsNullOrWhiteSpace(state.ActivationKey))
        {
            SaveState(state);
            return ToSnapshot(state);
        }

        if (!state.IsActivated)
        {
            SaveState(state);
            return ToSnapshot(state);
        }

        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            state.DeviceId = CreateDeviceId();
        }

        if (state.LastValidCheckUtc is { } lastValidUtc && DateTime.UtcNow < lastValidUtc.AddDays(CheckIntervalDays))
        {
            SaveState(state);
            return ToSnapshot(state);
        }

        // The caller's token is linked with a 5-second cap so a slow server cannot hold up
        // startup; a cancellation from this cap is an exception that ValidateOnlineAsync catches
        // and handles like an unreachable server.
        using var startupTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        startupTimeout.CancelAfter(TimeSpan.FromSeconds(5));
        await ValidateOnlineAsync(state, manual: false, startupTimeout.Token);
        SaveState(state);
        return ToSnapshot(state);
    }

    /// <summary>
    /// Trims the input and keeps an existing device ID, so a re-activation reports the same device;
    /// the device name is always refreshed from the current machine.
    /// </summary>
    public async Task<ActivationSnapshot> ActivateAsync(string email, string activationKey, CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        state.Email = email.Trim();
        state.ActivationKey = activationKey.Trim();
        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            state.DeviceId = CreateDeviceId();
        }
        state.DeviceName = GetDeviceName();

        // Input that is blank after trimming marks a problem without contacting the server; the
        // result is still saved so the snapshot shows the message.
        if (string.IsNullOrWhiteSpace(state.Email) || string.IsNullOrWhiteSpace(state.ActivationKey))
        {
            state.IsActivated = false;
            state.HasActivationProblem = true;
            state.Message = "Email and license number are required.";
            SaveState(state);
            return ToSnapshot(state);
        }

        await ValidateOnlineAsync(state, manual: true, cancellationToken);
        SaveState(state);
        return ToSnapshot(state);
    }

    /// <summary>
    /// Works like the startup check but without demo handling or the shortened timeout, and writes
    /// the file only when a device ID had to be created or an online check ran.
    /// </summary>
    public async Task<ActivationSnapshot> CheckIfDueAsync(CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        if (string.IsNullOrWhiteSpace(state.Email) || string.IsNullOrWhiteSpace(state.ActivationKey))
        {
            return ToSnapshot(state);
        }

        if (!state.IsActivated)
        {
            return ToSnapshot(state);
        }

        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            state.DeviceId = CreateDeviceId();
            SaveState(state);
        }

        if (state.LastValidCheckUtc is { } lastValidUtc && DateTime.UtcNow < lastValidUtc.AddDays(CheckIntervalDays))
        {
            return ToSnapshot(state);
        }

        await ValidateOnlineAsync(state, manual: false, cancellationToken);
        SaveState(state);
        return ToSnapshot(state);
    }

    /// <summary>
    /// Forces an online check whenever credentials exist, ignoring both the 30-day interval and the
    /// activated flag, so a deactivated device can be validated again.
    /// </summary>
    public async Task<ActivationSnapshot> RefreshOnlineAsync(CancellationToken cancellationToken = default)
    {
        var state = LoadState();
        if (string.IsNullOrWhiteSpace(state.Email) || string.IsNullOrWhiteSpace(state.ActivationKey))
        {
            return ToSnapshot(state);
        }

        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            state.DeviceId = CreateDeviceId();
        }

        if (string.IsNullOrWhiteSpace(state.DeviceName))
        {
            state.DeviceName = GetDeviceName();
        }

        await ValidateOnlineAsync(state, manual: true, cancellationToken);
        SaveState(state);
        return ToSnapshot(state);
    }

    /// <summary>
    /// Sends the stored credentials and folds the reply into the state. A readable reply sets
    /// activation from its valid flag, and an unreadable reply with a failure status deactivates.
    /// Everything that reaches the catch is handled as an unreachable server: network errors,
    /// timeouts, cancellation, and an unreadable reply with a success status.
    /// </summary>
    private async Task ValidateOnlineAsync(ActivationState state, bool manual, CancellationToken cancellationToken)
    {
        // Recorded before the request, so failed attempts also show a time.
        state.LastAttemptUtc = DateTime.UtcNow;

        try
        {
            var form = new Dictionary<string, string>
            {
                ["email"] = state.Email,
                ["activation_key"] = state.ActivationKey,
                ["device_id"] = state.DeviceId,
                ["device_name"] = string.IsNullOrWhiteSpace(state.DeviceName) ? GetDeviceName() : state.DeviceName
            };

            using var content = new FormUrlEncodedContent(form);
            using var response = await _http.PostAsync(ActivationUrl, content, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Parsed regardless of the status code, so a readable JSON body on an error status
            // still goes through the valid and invalid handling below.
            var payload = TryReadActivationResponse(body);

            if (payload is null)
            {
                if (!response.IsSuccessStatusCode)
                {
                    state.IsActivated = false;
                    state.HasActivationProblem = true;
                    // Example: a 500 reply with an empty body gives the message "Server returned
                    // 500.".
                    state.Message = $"Activation failed. Server returned {(int)response.StatusCode}.";
                    return;
                }

                // The throw lands in the catch below, so an unreadable reply with a success status
                // is handled like an unreachable server and grace can apply.
                throw new InvalidOperationException("Activation server returned an unreadable response.");
            }

            state.Product = payload.Product ?? "";
            state.ServerStatus = payload.Status ?? "";
            // A server message wins; otherwise a default is chosen from the valid flag.
            state.Message = string.IsNullOrWhiteSpace(payload.Message)
                ? payload.Valid ? "Device activated." : "Activation failed."
                : payload.Message;
            state.DeviceCount = payload.DeviceCount;
            state.MaxDevices = payload.MaxDevices;

            // A valid reply ends both the offline grace and the demo and restarts the 30-day check
            // interval.
            if (payload.Valid)
            {
                state.IsActivated = true;
                state.HasActivationProblem = false;
                state.LastValidCheckUtc = DateTime.UtcNow;
                state.GraceStartedUtc = null;
                state.DemoStartedUtc = null;
                return;
            }

            state.IsActivated = false;
            state.HasActivationProblem = true;
            // An explicit rejection ends any grace at once; the demo clock then starts or
            // continues because the device now has a problem.
            state.GraceStartedUtc = null;
            UpdateDemoTrialState(state);
        }
        catch (Exception ex)
        {
            // Grace is applied before the demo update because ApplyOfflineGrace may leave
            // HasActivationProblem false, and that stops the demo clock.
            _logger.LogCritical("Activation check could not reach the server.", ex);
            ApplyOfflineGrace(state, manual);
            UpdateDemoTrialState(state);
        }
    }

    /// <summary>
    /// Returns null for an empty body, for the JSON literal null, or for anything that fails to
    /// parse; matching ignores case on top of the attribute names.
    /// </summary>
    private static ActivationResponse? TryReadActivationResponse(string body)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            var parsed = JsonSerializer.Deserialize<ActivationResponse>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return parsed;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A device that was not activated only gets a problem message, worded to ask for a connection
    /// check when the attempt was manual. For an activated device, the grace clock starts at the
    /// first failure and is kept across later failures. Example: a first failure 3.5 days ago
    /// leaves 10.5 days, shown as 11 by Ceiling; Math.Max keeps the figure at least 1 at the very
    /// end.
    /// </summary>
    private static void ApplyOfflineGrace(ActivationState state, bool manual)
    {
        if (!state.IsActivated)
        {
            state.HasActivationProblem = true;
            state.Message = manual
                ? "MelmeDor could not reach the activation server. Check your internet connection and try again."
                : "MelmeDor could not reach the activation server.";
            return;
        }

        var graceStartedUtc = state.GraceStartedUtc ?? DateTime.UtcNow;
        state.GraceStartedUtc ??= graceStartedUtc;
        var graceEndsUtc = state.GraceStartedUtc.Value.AddDays(GracePeriodDays);
        if (DateTime.UtcNow <= graceEndsUtc)
        {
            var daysLeft = Math.Max(1, (int)Math.Ceiling((graceEndsUtc - DateTime.UtcNow).TotalDays));
            state.HasActivationProblem = false;
            state.Message = $"Activation server could not be reached. Pro access is temporarily allowed for {daysLeft} day(s).";
            return;
        }

        // With grace over, the device is deactivated here, which lets the following
        // UpdateDemoTrialState start the demo clock.
        state.IsActivated = false;
        state.HasActivationProblem = true;
        state.Message = "Activation could not be verified before the grace period ended. Connect to the internet and activate again.";
    }

    /// <summary>
    /// Runs whenever the device is not cleanly activated. The first such run sets DemoStartedUtc to
    /// now, and later runs measure from that fixed start. Example: a demo started on day 0 is still
    /// allowed exactly 14 days later, the end being inclusive. Any time after that it expires,
    /// activation is switched off and the demo message is set.
    /// </summary>
    private static void UpdateDemoTrialState(ActivationState state)
    {
        if (state.IsActivated && !state.HasActivationProblem)
        {
            state.DemoStartedUtc = null;
            return;
        }

        var demoStartedUtc = state.DemoStartedUtc ?? DateTime.UtcNow;
        state.DemoStartedUtc ??= demoStartedUtc;
        var demoEndsUtc = state.DemoStartedUtc.Value.AddDays(DemoTrialDays);
        if (DateTime.UtcNow <= demoEndsUtc)
        {
            return;
        }

        state.IsActivated = false;
        state.HasActivationProblem = true;
        state.Message = DemoExpiredMessage;
    }

    /// <summary>
    /// UpdateDemoTrialState runs first so the flags reflect expiry at this moment. IsActivated is
    /// reported only when there is no problem. The grace flag needs an activated device whose grace
    /// end is still ahead, and demo expiry is reported only for a device that is not activated. Due
    /// dates are the stored start times plus the matching day counts and stay null when the start
    /// is null.
    /// </summary>
    private ActivationSnapshot ToSnapshot(ActivationState state)
    {
        UpdateDemoTrialState(state);
        var nextCheckUtc = state.LastValidCheckUtc?.AddDays(CheckIntervalDays);
        var graceEndsUtc = state.GraceStartedUtc?.AddDays(GracePeriodDays);
        var demoExpiresUtc = state.DemoStartedUtc?.AddDays(DemoTrialDays);
        return new ActivationSnapshot
        {
            IsActivated = state.IsActivated && !state.HasActivationProblem,
            HasActivationProblem = state.HasActivationProblem,
            IsInGracePeriod = state.IsActivated && !state.HasActivationProblem && state.GraceStartedUtc is not null && graceEndsUtc > DateTime.UtcNow,
            IsDemoTrialExpired = !state.IsActivated && demoExpiresUtc is not null && demoExpiresUtc <= DateTime.UtcNow,
            Email = state.Email,
            Product = state.Product,
            Status = state.ServerStatus,
            Message = string.IsNullOrWhiteSpace(state.Message) ? "Not activated." : state.Message,
            DeviceId = state.DeviceId,
            MaskedActivationKey = MaskActivationKey(state.ActivationKey),
            DeviceCount = state.DeviceCount,
            MaxDevices = state.MaxDevices,
            LastValidCheckUtc = state.LastValidCheckUtc,
            LastAttemptUtc = state.LastAttemptUtc,
            NextCheckUtc = nextCheckUtc,
            GraceEndsUtc = graceEndsUtc,
            DemoStartedUtc = state.DemoStartedUtc,
            DemoExpiresUtc = demoExpiresUtc
        };
    }

    /// <summary>
    /// A missing file yields a fresh state with a new device ID that is not written until some
    /// method calls SaveState. Decryption uses the current Windows user's scope, so a file from
    /// another user, a corrupted file or bad JSON lands in the catch and returns a fresh,
    /// unactivated state with a message.
    /// </summary>
    private ActivationState LoadState()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new ActivationState { DeviceId = CreateDeviceId(), DeviceName = GetDeviceName() };
            }

            var encrypted = File.ReadAllBytes(_path);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            // Default options match the property names SaveState writes; a JSON null yields an
            // empty state.
            var state = JsonSerializer.Deserialize<ActivationState>(plain) ?? new ActivationState();

            if (string.IsNullOrWhiteSpace(state.DeviceId))
            {
                state.DeviceId = CreateDeviceId();
            }

            if (string.IsNullOrWhiteSpace(state.DeviceName))
            {
                state.DeviceName = GetDeviceName();
            }

            return state;
        }
        catch (Exception ex)
        {
            _logger.LogCritical("Activation state could not be loaded.", ex);
            return new ActivationState
            {
                DeviceId = CreateDeviceId(),
                DeviceName = GetDeviceName(),
                Message = "Activation state could not be loaded."
            };
        }
    }

    /// <summary>
    /// Failures are only logged, so callers still return a snapshot of the in-memory state.
    /// </summary>
    private void SaveState(ActivationState state)
    {
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(state, new JsonSerializerOptions { WriteIndented = false });
            var encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            if (File.Exists(_path))
            {
                // Writing over an existing hidden file fails on Windows, so the attributes are
                // cleared first; a failure here is ignored and would surface, if at all, from the
                // write.
                try { File.SetAttributes(_path, File.GetAttributes(_path) & ~FileAttributes.ReadOnly & ~FileAttributes.Hidden); } catch { }
            }
            File.WriteAllBytes(_path, encrypted);
            // The file is hidden again after each write; a failure to set the attribute is
            // ignored.
            try { File.SetAttributes(_path, File.GetAttributes(_path) | FileAttributes.Hidden); } catch { }
        }
        catch (Exception ex)
        {
            _logger.LogCritical("Activation state could not be saved.", ex);
        }
    }

    /// <summary>
    /// Produces MN- followed by the 32 uppercase hex digits of a new GUID, for example
    /// MN-3F2504E04F8941D39A0C0305E82C3301.
    /// </summary>
    private static string CreateDeviceId() => "MN-" + Guid.NewGuid().ToString("N").ToUpperInvariant();

    /// <summary>
    /// Keeps only the last dash-separated group and an MN prefix, and replaces every other
    /// character with a star. Example: mn-AB12-CD34-EF56 gives MN-****-****-EF56. A key with no
    /// dash gives eight stars whatever its length, and empty groups from doubled dashes are
    /// dropped.
    /// </summary>
    private static string MaskActivationKey(string activationKey)
    {
        if (string.IsNullOrWhiteSpace(activationKey))
        {
            return "";
        }

        var parts = activationKey.Trim().Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
        {
            return "********";
        }

        var masked = parts.Select((part, index) =>
        {
            if (index == 0 && string.Equals(part, "MN", StringComparison.OrdinalIgnoreCase))
            {
                return "MN";
            }

            return index == parts.Length - 1 ? part : new string('*', part.Length);
        });
        return string.Join("-", masked);
    }

    private static string GetDeviceName()
    {
        var machineName = Environment.MachineName;
        return string.IsNullOrWhiteSpace(machineName) ? "MelmeDor Windows PC" : $"{machineName} Desktop";
    }

    /// <summary>
    /// Persisted shape of the state file; the property names are the JSON keys, so renaming one
    /// loses that value from existing files.
    /// </summary>
    private sealed class ActivationState
    {
        public bool IsActivated { get; set; }
        public bool HasActivationProblem { get; set; }
        public int DeviceCount { get; set; }
        public int MaxDevices { get; set; }
        public string Email { get; set; } = "";
        public string ActivationKey { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string Product { get; set; } = "";
        public string ServerStatus { get; set; } = "";
        public string Message { get; set; } = "Not activated.";
        public DateTime? LastValidCheckUtc { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        public DateTime? GraceStartedUtc { get; set; }
        public DateTime? DemoStartedUtc { get; set; }
    }

    /// <summary>
    /// Wire shape of the server reply. A missing valid field counts as invalid, missing numbers
    /// read as 0, and missing strings read as null, which ValidateOnlineAsync turns into empty
    /// strings.
    /// </summary>
    private sealed class ActivationResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("product")]
        public string? Product { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("device_count")]
        public int DeviceCount { get; set; }

        [JsonPropertyName("max_devices")]
        public int MaxDevices { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
