/*
 * Exercises the licensing client and token rules with no network. TestHandler answers each HTTP
 * request through a function the test supplies and records its method and path. Tokens are signed
 * with a fresh P-256 key that the clients know under the id "k1", so HttpLicenseClient and
 * LicenceToken.Verify accept them. Client state is written under a per-test TestFolder, so a
 * second client built over that folder sees what the first one stored. The tests cover activation
 * with queued usage, how service failures map to LicenseException codes, how status changes as a
 * token ages, and the report checks in LicenceRules.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CalraTor.Core.Model;
using CalraTor.Licensing;

namespace CalraTor.Tests;

/// <summary>Answers every request with what the test's function says, and keeps the requests.</summary>
public sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is "METHOD /path", with no host or query, added in send order, so Requests[^1] is
    /// the most recent call.
    /// </summary>
    public List<string> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The null-forgiving operator assumes that every request reaching the handler carries a
        // URI.
        Requests.Add($"{request.Method} {request.RequestUri!.AbsolutePath}");
        // The answer runs synchronously, so an exception it throws leaves SendAsync directly; the
        // error test uses this to simulate a lost connection.
        return Task.FromResult(answer(request));
    }

    /// <summary>
    /// Gives a response with the given status and a UTF-8 JSON body; it serves both for successful
    /// answers and for error bodies the client reads.
    /// </summary>
    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public sealed class LicensingTests : IDisposable
{
    private readonly TestFolder _files = new();
    /// <summary>
    /// Signs every token here and is the only key the clients are given, under id k1; it is
    /// disposed with the test.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Fixed device identity; its hashed machine id goes into each token, and Verify compares it
    /// against the hash it is given.
    /// </summary>
    private static readonly DeviceInfo Device = new("machine-1", "PC-1", "2.0.0");

    public void Dispose()
    {
        _key.Dispose();
        _files.Dispose();
    }

    /// <summary>
    /// Returns a token that expires 30 days after issued and is bound to Device, carrying the
    /// development entitlements unless others are passed. For example, issuing 10 days ago leaves
    /// 20 days of token life at the moment of evaluation.
    /// </summary>
    private string Token(DateTimeOffset issued, Entitlements? entitlements = null) => LicenceToken.Create(
        new LicenceClaims("test-issuer", LicenceToken.Audience, "lic-1", "act-1", LicenceToken.DeviceHash(Device.MachineId),
            issued.ToUnixTimeSeconds(), issued.AddDays(30).ToUnixTimeSeconds(), entitlements ?? FakeLicenseClient.Development()),
        _key, "k1");

    /// <summary>
    /// Every call builds a new client over the same folder, protector and key set, so a client made
    /// later reads what an earlier one saved.
    /// </summary>
    private HttpLicenseClient Client(TestHandler handler) => new(
        new HttpClient(handler),
        new LicensingOptions(new Uri("http://licensing.test/api/calrator/v1/"), "test-issuer", new Dictionary<string, ECDsa> { ["k1"] = _key }),
        _files.Path, new TestProtector(), Device);

    [Fact]
    public async Task Activation_keeps_a_verified_licence_and_sends_usage_when_it_can()
    {
        // Starts false so that the first usage upload gets 503 and the report stays queued; it is
        // set true later so the refresh can deliver the report.
        var usageOk = false;
        // Paths ending in /usage get 204 or 503 depending on usageOk; every other request is
        // treated as activation and gets a freshly signed token for act-1.
        var handler = new TestHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/usage", StringComparison.Ordinal)
            ? usageOk ? new HttpResponseMessage(HttpStatusCode.NoContent) : TestHandler.Json(HttpStatusCode.ServiceUnavailable, "{}")
            : TestHandler.Json(HttpStatusCode.OK, $"{{\"activationId\":\"act-1\",\"token\":\"{Token(DateTimeOffset.UtcNow)}\"}}"));
        var client = Client(handler);

        var state = await client.ActivateAsync("bg-abcde-fghjk-mnpqr-stvwx", CancellationToken.None);
        // Goes to the 503 answer; the report is expected to be kept in PendingUsage, not dropped.
        await client.ReportUsageAsync(new UsageReport("2025-03", 4), CancellationToken.None);

        Assert.Equal(LicenseStatus.Valid, state.Status);
        // A brand-new client over the folder reads the licensee name back, which shows that the
        // activation was stored and not only kept in memory.
        Assert.Equal("Development licensee", Client(handler).Current.Entitlements!.LicenseeName);
        Assert.Equal("2025-03, 4 bonds", Assert.Single(client.PendingUsage).Describe());
        usageOk = true;
        // With usage now accepted, the refresh is expected to send the queued report and empty the
        // queue; the last recorded request shows where it went.
        await client.RefreshAsync(CancellationToken.None);
        Assert.Empty(client.PendingUsage);
        Assert.Equal("POST /api/calrator/v1/activations/act-1/usage", handler.Requests[^1]);
    }

    [Fact]
    public async Task Service_errors_become_licence_exceptions()
    {
        // Activates a freshly generated key against a handler that gives the given answer, and
        // returns the LicenseException this requires.
        async Task<LicenseException> Refused(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
            await Assert.ThrowsAsync<LicenseException>(() => Client(new TestHandler(answer)).ActivateAsync(LicenceKey.Generate(), CancellationToken.None));

        // A JSON error body is passed through with its code and message; a bare 429 with a
        // non-JSON body becomes rate_limited; a thrown HttpRequestException becomes offline; an OK
        // answer whose token cannot be verified becomes invalid_token.
        var body = await Refused(_ => TestHandler.Json(HttpStatusCode.BadRequest, "{\"code\":\"invalid_key\",\"message\":\"No such key.\"}"));
        var status = await Refused(_ => new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("busy") });
        var offline = await Refused(_ => throw new HttpRequestException("down"));
        var forged = await Refused(_ => TestHandler.Json(HttpStatusCode.OK, "{\"activationId\":\"a\",\"token\":\"x.y.z\"}"));
        // A key too short to be well formed is expected to give invalid_key; this handler throws
        // InvalidOperationException if it is ever reached.
        var typo = await Assert.ThrowsAsync<LicenseException>(() => Client(new TestHandler(_ => throw new InvalidOperationException())).ActivateAsync("BG-123", CancellationToken.None));

        Assert.Equal(("invalid_key", "No such key."), (body.Code, body.Message));
        Assert.Equal("rate_limited", status.Code);
        Assert.Equal("offline", offline.Code);
        Assert.Equal("invalid_token", forged.Code);
        Assert.Equal("invalid_key", typo.Code);
        // None of the failed activations stores anything, since a fresh client over the folder
        // still reports NotActivated.
        Assert.Equal(LicenseStatus.NotActivated, Client(new TestHandler(_ => throw new InvalidOperationException())).Current.Status);
    }

    [Fact]
    public void A_licence_warns_as_it_ages_and_stops_when_it_ends()
    {
        // A fixed evaluation instant keeps every status boundary independent of the real clock.
        var now = new DateTimeOffset(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // Verifies and then evaluates a token issued at the given instant with the given ValidTo;
        // the token itself always runs for 30 days from issue.
        LicenseState At(DateTimeOffset issued, DateOnly validTo) => LicenceToken.Evaluate(
            LicenceToken.Verify(Token(issued, FakeLicenseClient.Development() with { ValidTo = validTo }),
                new Dictionary<string, ECDsa> { ["k1"] = _key }, "test-issuer", LicenceToken.DeviceHash(Device.MachineId)), now);

        // Issued a day ago with a distant ValidTo gives Valid; a ValidTo 19 days ahead gives
        // ExpiringSoon; issued 10 days ago gives RefreshOverdue even though 20 days of token life
        // remain; issued 31 days ago gives Expired because the token ended a day earlier; a
        // ValidTo a month past gives Expired even with a brand-new token.
        Assert.Equal(LicenseStatus.Valid, At(now.AddDays(-1), new DateOnly(2027, 1, 1)).Status);
        Assert.Equal(LicenseStatus.ExpiringSoon, At(now.AddDays(-1), new DateOnly(2026, 6, 20)).Status);
        Assert.Equal(LicenseStatus.RefreshOverdue, At(now.AddDays(-10), new DateOnly(2027, 1, 1)).Status);
        Assert.Equal(LicenseStatus.Expired, At(now.AddDays(-31), new DateOnly(2027, 1, 1)).Status);
        Assert.Equal(LicenseStatus.Expired, At(now, new DateOnly(2026, 5, 1)).Status);
        // An overdue refresh still allows reconciling, but a licence past its ValidTo does not.
        Assert.True(At(now.AddDays(-10), new DateOnly(2027, 1, 1)).AllowsReconciling);
        Assert.False(At(now, new DateOnly(2026, 5, 1)).AllowsReconciling);
        // Verify refuses a token whose device hash differs from the one it is given.
        Assert.Throws<LicenseException>(() => LicenceToken.Verify(Token(now), new Dictionary<string, ECDsa> { ["k1"] = _key }, "test-issuer", "other-pc"));
    }

    [Fact]
    public void The_licence_decides_which_reports_may_be_reconciled()
    {
        // Builds a report with the given number of blank bonds, state and agent; only those three
        // values matter to these checks.
        AdministratorReport Report(int bonds, string state = "WA", string agent = "Acme Realty") => new("r.csv", state, agent, null,
            Enumerable.Range(1, bonds).Select(i => new AdministratorBond(i, "", null, Core.Addresses.AddressParser.Parse(""), "", "", 0, 0, null, "", 0)).ToList(), null, null);
        // The agent name differs from the report's only in case and spacing, and the first check
        // passes, so the comparison ignores both.
        var licence = new LicenseState(LicenseStatus.Valid, FakeLicenseClient.Development() with { SgbaAgentName = "ACME  realty" });

        Assert.Null(LicenceRules.Check(licence, Report(3)));
        Assert.Equal("CalraTor needs an active licence to reconcile.", LicenceRules.Check(LicenseState.None, Report(3)));
        // 401 bonds exceed the development entitlements' limit, while 3 bonds stay within it.
        Assert.StartsWith("This report holds 401 bonds", LicenceRules.Check(licence, Report(401)));
        Assert.Equal("The licence is for WA; this report is from NSW.", LicenceRules.Check(licence, Report(3, "NSW")));
        Assert.StartsWith("This report is for Other Realty", LicenceRules.Check(licence, Report(3, agent: "Other Realty")));
    }
}
