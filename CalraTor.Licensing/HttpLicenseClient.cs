using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using CalraTor.Core.Workspace;

namespace CalraTor.Licensing;

/// <summary>
/// <see cref="ILicenseClient"/> over HTTP to the activation service, with
/// the activation record kept as a protected file so a paid licence
/// survives an offline start.
///
/// <para>The remembered state is a single file, written atomically through
/// the secret protector; the token is a signed entitlement statement,
/// verified before it is used.</para>
/// </summary>
public sealed class HttpLicenseClient : ILicenseClient
{
    private const string StateFile = "licence.dat";

    private readonly HttpClient _http;
    private readonly LicensingOptions _options;
    private readonly string _folder;
    private readonly ISecretProtector _protector;
    private readonly DeviceInfo _device;
    private readonly TimeProvider _time;

    /// <summary>The hash of the machine identifier; the service sees this, never the identifier itself.</summary>
    private readonly string _deviceHash;

    private Stored _stored;

    /// <param name="folder">
    /// Where the remembered state lives.
    /// </param>
    public HttpLicenseClient(
        HttpClient http,
        LicensingOptions options,
        string folder,
        ISecretProtector protector,
        DeviceInfo device,
        TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        _http = http;
        _options = options;
        _folder = folder;
        _protector = protector;
        _device = device;
        _time = time ?? TimeProvider.System;
        // Computed once. Every request and every token check compares against this hash, never the
        // raw machine identifier.
        _deviceHash = LicenceToken.DeviceHash(device.MachineId);
        // Loading in the constructor means Current, RefreshDue and PendingUsage answer offline
        // straight from disk.
        _stored = Load();
    }

    /// <inheritdoc />
    public IReadOnlyList<UsageReport> PendingUsage => _stored.PendingUsage;

    /// <inheritdoc />
    public LicenseState Current
    {
        get
        {
            // Checked before the token, so a revoked activation reports Revoked even when its
            // stored token would still verify.
            if (_stored.Revoked)
            {
                return new LicenseState(
                    LicenseStatus.Revoked,
                    null,
                    "This licence has been revoked. Contact support@calrator.example.");
            }
            if (_stored.Token is null)
            {
                return LicenseState.None;
            }

            try
            {
                // Verified on every read, not only when saved. A state file with a token that
                // fails now, for example under changed keys or issuer, reads as Invalid.
                var token = LicenceToken.Verify(_stored.Token, _options.PublicKeys, _options.Issuer, _deviceHash);
                return LicenceToken.Evaluate(token, _time.GetUtcNow());
            }
            catch (LicenseException caught)
            {
                return new LicenseState(LicenseStatus.Invalid, null, caught.Message);
            }
        }
    }

    /// <summary>The refresh interval when the service names no time - a full day.</summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(1);

    /// <inheritdoc />
    public bool RefreshDue =>
        _stored.Token is not null
        && !_stored.Revoked
        && _time.GetUtcNow() >= (_stored.RefreshAfter ?? _stored.LastRefresh.Add(RefreshEvery));

    /// <inheritdoc />
    public async Task<LicenseState> ActivateAsync(string licenceKey, CancellationToken ct)
    {
        var normalised = LicenceKey.Normalise(licenceKey)
            ?? throw new LicenseException(
                "invalid_key",
                "That is not a CalraTor licence key. Keys look like BG-XXXXX-XXXXX-XXXXX-XXXXX.");

        var body = new ActivationRequest(normalised, _deviceHash, _device.DeviceName, _device.AppVersion);
        using var response = await Send(
            () => new HttpRequestMessage(HttpMethod.Post, "activations")
            {
                Content = JsonContent.Create(body, options: LicenceToken.Json),
            },
            ct).ConfigureAwait(false);
        // Read disposes the response, and the using above then disposes it again harmlessly.
        var created = await Read<ActivationResponse>(response, ct).ConfigureAwait(false);

        // Verified before it is remembered: a response is not trusted just
        // because it arrived.
        LicenceToken.Verify(created.Token, _options.PublicKeys, _options.Issuer, _deviceHash);

        // A new activation replaces id, token and revocation but carries the queued usage over.
        // Those reports are then sent under the new activation.
        _stored = new Stored(created.ActivationId, created.Token, _time.GetUtcNow(), created.RefreshAfter, Revoked: false, _stored.PendingUsage);
        Save();
        return Current;
    }

    /// <inheritdoc />
    public async Task<LicenseState> RefreshAsync(CancellationToken ct)
    {
        var activationId = _stored.ActivationId;
        if (activationId is null || _stored.Token is null)
        {
            return Current;
        }

        HttpResponseMessage response;
        try
        {
            response = await Send(
                () => Authorised(HttpMethod.Post, $"activations/{Uri.EscapeDataString(activationId)}/refresh"),
                ct).ConfigureAwait(false);
        }
        catch (LicenseException caught) when (caught.Code == "revoked")
        {
            // Saved at once so the revocation survives a restart. RefreshDue is then false and
            // FlushUsage stops, so this client makes no further refresh or usage calls until it is
            // activated again.
            _stored = _stored with { Revoked = true };
            Save();
            return Current;
        }

        var refreshed = await Read<RefreshResponse>(response, ct).ConfigureAwait(false);
        // If the refreshed token fails verification, this throws before _stored changes. The
        // previous token and refresh times stay in place.
        LicenceToken.Verify(refreshed.Token, _options.PublicKeys, _options.Issuer, _deviceHash);

        _stored = _stored with { Token = refreshed.Token, LastRefresh = _time.GetUtcNow(), RefreshAfter = refreshed.RefreshAfter };
        Save();

        // The same moment that proves the holding is real is the moment to
        // report what has been counted.
        await FlushUsage(ct).ConfigureAwait(false);
        return Current;
    }

    /// <inheritdoc />
    public async Task DeactivateAsync(CancellationToken ct)
    {
        var activationId = _stored.ActivationId;
        if (activationId is not null && !_stored.Revoked)
        {
            try
            {
                using var response = await Send(
                    () => Authorised(HttpMethod.Delete, $"activations/{Uri.EscapeDataString(activationId)}"),
                    ct).ConfigureAwait(false);
            }
            catch (LicenseException caught) when (caught.Code is "unknown_activation" or "bad_token")
            {
                // Already gone on the server; clearing locally is the point.
            }
        }

        // Clearing also drops unsent usage, since there is no activation left to report it
        // against.
        _stored = new Stored(ActivationId: null, Token: null, default, default, Revoked: false, new List<UsageReport>());
        Save();
    }

    /// <inheritdoc />
    public async Task ReportUsageAsync(UsageReport usage, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(usage);
        _stored = _stored with
        {
            PendingUsage = [.. _stored.PendingUsage.Where(u => u.Period != usage.Period), usage],
        };
        Save();
        await FlushUsage(ct).ConfigureAwait(false);
    }

    private async Task FlushUsage(CancellationToken ct)
    {
        var activationId = _stored.ActivationId;
        if (activationId is null || _stored.Revoked)
        {
            return;
        }

        // Iterates a copy because each success replaces _stored with a new list.
        foreach (var usage in _stored.PendingUsage.ToList())
        {
            try
            {
                var body = new UsageBody(usage.Period, usage.BondCount);
                using var response = await Send(
                    () =>
                    {
                        var request = Authorised(HttpMethod.Post, $"activations/{Uri.EscapeDataString(activationId)}/usage");
                        request.Content = JsonContent.Create(body, options: LicenceToken.Json);
                        return request;
                    },
                    ct).ConfigureAwait(false);
            }
            catch (LicenseException)
            {
                // Stops at the first failure and leaves that report and every later one queued in
                // their order. The next refresh or report tries again from the front.
                return; // offline or transiently failing - the rest waits
            }

            // Removes by record equality, not by period. If a newer report for the same period
            // replaced this one during the send, that newer report stays queued.
            _stored = _stored with { PendingUsage = [.. _stored.PendingUsage.Where(u => u != usage)] };
            Save();
        }
    }

    /// <summary>
    /// A request authorised with the stored token, built fresh per call
    /// because an <see cref="HttpRequestMessage"/> cannot be sent twice.
    /// </summary>
    private HttpRequestMessage Authorised(HttpMethod method, string path) => new(method, path)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _stored.Token) },
    };

    /// <summary>
    /// Sends a request and turns an error response into a
    /// <see cref="LicenseException"/>, so callers handle one shape rather
    /// than many status codes. The request is a factory because a
    /// <see cref="HttpRequestMessage"/> cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> build, CancellationToken ct)
    {
        using var request = build();
        // Relative paths such as "activations" are resolved against BaseAddress. An absolute URI
        // is sent as is.
        if (request.RequestUri is { IsAbsoluteUri: false } relative)
        {
            request.RequestUri = new Uri(_options.BaseAddress, relative);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new LicenseException(
                "offline",
                "CalraTor could not reach the licence service. Check the internet connection and try again.",
                caught);
        }

        // A success response goes back undisposed and the caller owns it. Read disposes it, and
        // callers that only need the status dispose it with using.
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        // An error response is disposed here because only the exception leaves.
        using (response)
        {
            ErrorBody? error = null;
            try
            {
                error = await response.Content.ReadFromJsonAsync<ErrorBody>(LicenceToken.Json, ct).ConfigureAwait(false);
            }
            catch (Exception caught) when (caught is JsonException or NotSupportedException)
            {
                // A body that is not the service's JSON error shape; the
                // status code still says what happened.
            }
            // A code from the service's body wins. The status code is mapped only when the body
            // gave none or could not be parsed.
            var code = error?.Code ?? response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "bad_token",
                System.Net.HttpStatusCode.NotFound => "unknown_activation",
                System.Net.HttpStatusCode.TooManyRequests => "rate_limited",
                _ => "service_error",
            };
            // The service's own message is preferred, and Explain supplies one only when it sent
            // none.
            throw new LicenseException(code, error?.Message ?? Explain(code));
        }
    }

    private static string Explain(string code) => code switch
    {
        "invalid_key" => "That licence key was not recognised.",
        "device_limit" => "This licence is already activated on its maximum number of PCs. Deactivate it on another PC first.",
        "expired" => "This licence has ended. Renew it to keep reconciling.",
        "revoked" => "This licence has been revoked. Contact support@calrator.example.",
        "rate_limited" => "Too many attempts. Wait a few minutes and try again.",
        _ => "The licence service could not complete the request. Try again later.",
    };

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            try
            {
                // A JSON null body counts as a service error, not a null result.
                return await response.Content.ReadFromJsonAsync<T>(LicenceToken.Json, ct).ConfigureAwait(false)
                    ?? throw new LicenseException("service_error", Explain("service_error"));
            }
            catch (JsonException caught)
            {
                throw new LicenseException("service_error", Explain("service_error"), caught);
            }
        }
    }

    private Stored Load()
    {
        var path = Path.Combine(_folder, StateFile);
        if (!File.Exists(path))
        {
            return new Stored(null, null, default, default, false, new List<UsageReport>());
        }

        try
        {
            var json = _protector.Unprotect(File.ReadAllBytes(path));
            // A file that deserialises to null is treated as no activation, the same as a missing
            // file.
            return JsonSerializer.Deserialize<Stored>(json, LicenceToken.Json) is { } stored
                ? stored
                : new Stored(null, null, default, default, false, new List<UsageReport>());
        }
        catch (Exception caught) when (caught is JsonException or System.Security.Cryptography.CryptographicException)
        {
            // Unreadable state is no licence rather than an app that will
            // not start; the user is simply activated again.
            return new Stored(null, null, default, default, false, new List<UsageReport>());
        }
    }

    private void Save()
    {
        // Created on every save so a first activation works even if the folder was never made.
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, StateFile);
        var bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(_stored, LicenceToken.Json));
        // Writing a sibling temp file and then moving it over the old one means an interrupted
        // save leaves the previous state file readable rather than a half-written one.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The remembered activation, in the protected file.</summary>
    private sealed record Stored(
        string? ActivationId,
        string? Token,
        DateTimeOffset LastRefresh,
        DateTimeOffset? RefreshAfter,
        bool Revoked,
        List<UsageReport> PendingUsage);

    /// <summary>The activation service's wire shapes, private to this client.</summary>
    private sealed record ActivationRequest(string LicenceKey, string DeviceHash, string DeviceName, string AppVersion);
    private sealed record ActivationResponse(string ActivationId, string Token, DateTimeOffset? RefreshAfter);
    private sealed record RefreshResponse(string Token, DateTimeOffset? RefreshAfter, string[] Notices, string? CalendarVersion);
    private sealed record UsageBody(string Period, int BondCount);
    private sealed record ErrorBody(string Code, string Message);
}
