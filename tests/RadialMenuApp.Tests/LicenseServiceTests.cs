/*
 * Drives LicenseService through its trial, activation, refresh, unbind and purchase-link paths,
 * with everything outside it injected. An in-memory HttpMessageHandler records each request path
 * and body and answers through the swappable _answer function. A load and save pair reads and
 * writes the _stored field, the clock moves only by hand, and a validator reads plain test tokens.
 * Because saving writes _stored, a second service built in the same test sees what the first one
 * persisted, which is how the restart checks work. Each test sets _answer and _stored before
 * CreateService, since a new service already reflects the stored session. Parallel runs are turned
 * off for the assembly because these tests set a process-wide environment variable and the shared
 * string language.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;
using RadialMenuApp.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RadialMenuApp.Tests;

/// <summary>
/// LicenseService as the app joins it, against a handler that answers as the licence server would.
/// Tokens here are test strings "plan|expires", read by an injected validator: no key is made.
/// </summary>
public sealed class LicenseServiceTests
{
    private const string ServerUrl = "http://127.0.0.1:5080";
    /// <summary>
    /// One fixed instant that every token expiry and sync offset below is computed from; only
    /// Advance moves it.
    /// </summary>
    private readonly ManualClock _clock = new(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// Every request the handler receives, in order, as absolute path and body; tests check which
    /// endpoint was called, what was sent, or that nothing was sent.
    /// </summary>
    private readonly List<(string Path, string Body)> _requests = [];
    /// <summary>
    /// The default answer is a refusal that still carries a JSON body, so a test that never sets
    /// _answer exercises the failure paths.
    /// </summary>
    private Func<string, (HttpStatusCode, string)> _answer = _ => (HttpStatusCode.Forbidden, "{\"ok\":false}");
    /// <summary>
    /// The session the load delegate returns and the save delegate overwrites; null means nothing
    /// is saved yet.
    /// </summary>
    private StoredLicenseSession? _stored;
    /// <summary>
    /// Runs before the save assigns _stored, so throwing from it leaves _stored unchanged and the
    /// write counts as failed.
    /// </summary>
    private Action<StoredLicenseSession?>? _failSave;

    public LicenseServiceTests()
    {
        // The service builds its request and purchase addresses from this variable, so it must be
        // set before any service is created.
        Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", ServerUrl);
        Strings.SetLanguage(Strings.English);
    }

    [Fact]
    public async Task StartTrial_StoresTheSessionAndOpensTheMenu()
    {
        _answer = _ => Ok("RADIALY-TRIAL-1", Token("trial", 7));
        using var service = CreateService();

        var result = await service.StartTrialAsync();

        Assert.True(result.Ok);
        Assert.Equal(Strings.Get("TrialStarted"), result.Message);
        Assert.True(service.CanOpenMenuNow);
        // Expiry is the clock plus 7 days and the clock never moves here, so exactly seven days
        // remain.
        Assert.Equal(TimeSpan.FromDays(7), service.RemainingAccess);
        Assert.Equal("/api/license/trial/start", _requests.Single().Path);
        Assert.Contains(service.DeviceId, _requests.Single().Body);
        Assert.Equal("RADIALY-TRIAL-1", _stored?.LicenseKey);
    }

    [Fact]
    public async Task Activate_SendsTheNormalizedKeyAndStoresThePaidLicence()
    {
        _answer = _ => Ok("KEY-ABC", Token("pro", 30));
        using var service = CreateService();

        // Leading and trailing spaces and lower case go in; the body asserted below shows the
        // trimmed, upper-cased key.
        var result = await service.ActivateAsync("  key-abc ");

        Assert.True(result.Ok);
        Assert.Equal(Strings.Get("LicenseActivated"), result.Message);
        Assert.Contains("\"licenseKey\":\"KEY-ABC\"", _requests.Single().Body);
        Assert.True(service.HasStoredLicense);
        // A paid licence on record rules out starting a trial.
        Assert.False(service.CanStartTrial);
        Assert.True(service.CanOpenMenuNow);
    }

    [Fact]
    public async Task Refresh_AfterTheIntervalRenewsTheToken()
    {
        // Last synced seven hours ago, past the six-hour interval, so the refresh goes to the
        // server even though 30 days remain.
        _stored = Session("KEY-ABC", Token("pro", 30), synced: _clock.GetUtcNow().AddHours(-7));
        _answer = _ => Ok("KEY-ABC", Token("pro", 60));
        using var service = CreateService();

        var result = await service.RefreshAsync();

        Assert.True(result.Ok);
        Assert.Equal("/api/license/refresh", _requests.Single().Path);
        // The new 60-day token replaces the old 30-day one.
        Assert.Equal(TimeSpan.FromDays(60), service.RemainingAccess);
    }

    [Fact]
    public async Task Unbind_ClearsTheKeyAndLocksTheMenu()
    {
        _stored = Session("KEY-ABC", Token("pro", 30));
        _answer = _ => (HttpStatusCode.OK, "{\"ok\":true}");
        using var service = CreateService();

        var result = await service.UnbindCurrentDeviceAsync();

        Assert.True(result.Ok);
        Assert.Equal(Strings.Get("DeviceUnbound"), result.Message);
        Assert.Contains("\"token\":", _requests.Single().Body);
        Assert.Equal(LicenseAccessStatus.Invalid, service.CurrentState.Status);
        Assert.False(service.CanOpenMenuNow);
        // The saved session remains but with an empty key, so a later start finds nothing to use.
        Assert.Equal(string.Empty, _stored?.LicenseKey);
    }

    [Fact]
    public void PurchaseLink_PointsAtTheServersPricing()
    {
        using var service = CreateService();

        Assert.Equal(ServerUrl + "/#pricing", service.GetPurchaseUrl());
    }

    [Fact]
    public async Task Refusals_EndInTheirMessages()
    {
        // No _answer is set and nothing is stored, so each operation turns the refusal, or the
        // missing licence, into its own message.
        using var service = CreateService();

        Assert.Equal(Strings.Get("TrialStartFailed"), (await service.StartTrialAsync()).Message);
        Assert.Equal(Strings.Get("ActivationFailed"), (await service.ActivateAsync("KEY")).Message);
        Assert.Equal(Strings.Get("LicenseNotActivated"), (await service.RefreshAsync()).Message);
        Assert.Equal(Strings.Get("NoPremiumHere"), (await service.UnbindCurrentDeviceAsync()).Message);
        Assert.False(service.CanOpenMenuNow);
    }

    [Fact]
    public async Task Refresh_IsSkippedWithinSixHoursUnlessExpiryIsNear()
    {
        _answer = _ => Ok("KEY-ABC", Token("pro", 30));
        // Synced two hours ago with ten days left: inside six hours and far from expiry, so no
        // request is made.
        _stored = Session("KEY-ABC", Token("pro", 10), synced: _clock.GetUtcNow().AddHours(-2));
        using (var service = CreateService())
        {
            Assert.Equal(Strings.Get("LicenseUpToDate"), (await service.RefreshAsync()).Message);
            Assert.Empty(_requests);
        }

        // Same two-hour sync, but only two days left counts as near expiry, so one request goes
        // out.
        _stored = Session("KEY-ABC", Token("pro", 2), synced: _clock.GetUtcNow().AddHours(-2));
        using (var service = CreateService())
        {
            Assert.True((await service.RefreshAsync()).Ok);
            Assert.Single(_requests);
        }
    }

    [Fact]
    public async Task Refresh_WithATerminalCodeLocksThePaidLicence()
    {
        _stored = Session("KEY-ABC", Token("pro", 1), synced: _clock.GetUtcNow().AddDays(-1));
        // A conflict with a message code: the service maps the code to its own text, locks access
        // and drops the stored key.
        _answer = _ => (HttpStatusCode.Conflict, "{\"ok\":false,\"message\":\"license_bound_to_another_device\"}");
        using var service = CreateService();

        var result = await service.RefreshAsync();

        Assert.Equal(Strings.Get("KeyUsedElsewhere"), result.Message);
        Assert.Equal(LicenseAccessStatus.Invalid, service.CurrentState.Status);
        Assert.False(service.HasStoredLicense);
        // After a restart the reason stays and the key is gone.
        using var restarted = CreateService();
        Assert.Equal(Strings.Get("KeyUsedElsewhere"), restarted.CurrentState.Message);
    }

    [Fact]
    public async Task TrialExpired_RefusesASecondTrialWithoutTheServer()
    {
        // The refusal still names the trial key, which lets the service record an expired trial so
        // no further trial is offered even after a restart.
        _answer = _ => (HttpStatusCode.Forbidden,
            "{\"ok\":false,\"message\":\"trial_expired\",\"licenseKey\":\"RADIALY-TRIAL-1\"}");
        using var service = CreateService();

        var result = await service.StartTrialAsync();

        Assert.Equal(Strings.Get("TrialAlreadyUsed"), result.Message);
        Assert.False(service.CanStartTrial);
        using var restarted = CreateService();
        Assert.Equal(LicenseAccessStatus.Expired, restarted.CurrentState.Status);
        Assert.True(restarted.CurrentState.IsTrial);
        Assert.False(restarted.CanStartTrial);
    }

    [Fact]
    public void RolledBackClock_LocksAccess()
    {
        _stored = Session("KEY-ABC", Token("pro", 30));
        // The last known time lies two hours ahead of the clock, so time has gone backwards and
        // access locks with its own message.
        _stored.LastKnownUtc = _clock.GetUtcNow().AddHours(2);
        using var service = CreateService();

        Assert.Equal(Strings.Get("ClockChanged"), service.CurrentState.Message);
        Assert.False(service.CanOpenMenuNow);
    }

    [Fact]
    public async Task FailedSave_KeepsThePreviousState()
    {
        _answer = _ => Ok("KEY-ABC", Token("pro", 30));
        // The save throws, so the result reports the failed save and the in-memory state stays as
        // it was before activation.
        _failSave = _ => throw new IOException("disk full");
        using var service = CreateService();

        var result = await service.ActivateAsync("KEY-ABC");

        Assert.Equal(Strings.Get("LicenseSaveFailed"), result.Message);
        Assert.Equal(LicenseAccessStatus.NotStarted, service.CurrentState.Status);
        Assert.False(service.HasStoredLicense);
    }

    [Fact]
    public async Task ExpiredToken_KeepsTheMenuClosed()
    {
        _answer = _ => Ok("RADIALY-TRIAL-1", Token("trial", 1));
        using var service = CreateService();
        await service.StartTrialAsync();

        // Two days on, a one-day token is one day past expiry; Reevaluate reports true and
        // remaining access is clamped to zero rather than minus one day.
        _clock.Advance(TimeSpan.FromDays(2));

        Assert.True(service.Reevaluate());
        Assert.False(service.CanOpenMenuNow);
        Assert.Equal(TimeSpan.Zero, service.RemainingAccess);
    }

    /// <summary>
    /// Every call builds a fresh client and service over the same test fields; the save runs
    /// _failSave first, so a throw skips the assignment.
    /// </summary>
    private LicenseService CreateService() => new(
        new HttpClient(new ServerHandler(this)),
        () => _stored,
        session => { _failSave?.Invoke(session); _stored = session; },
        _clock,
        Validate);

    /// <summary>
    /// Plan, expiry and issue time joined by bars in round-trip "O" format, so Parse reads them
    /// back exactly; Token("pro", 30) expires 30 days after now.
    /// </summary>
    private string Token(string plan, int days) => $"{plan}|{_clock.GetUtcNow().AddDays(days):O}|{_clock.GetUtcNow():O}";

    private static (HttpStatusCode, string) Ok(string key, string token) =>
        (HttpStatusCode.OK, $"{{\"ok\":true,\"licenseKey\":\"{key}\",\"token\":\"{token}\",\"leaseVersion\":1}}");

    /// <summary>
    /// Without a sync time, both the last sync and the last known time are now, which is neither
    /// stale nor a clock rollback.
    /// </summary>
    private StoredLicenseSession Session(string key, string token, DateTimeOffset? synced = null) => new()
    {
        LicenseKey = key,
        Token = token,
        LastSyncUtc = synced ?? _clock.GetUtcNow(),
        LastKnownUtc = synced ?? _clock.GetUtcNow()
    };

    /// <summary>Reads the test token: plan, expiry and issue time, checked against the clock as the real validator does.</summary>
    private static bool Validate(string token, IReadOnlyList<string> deviceIds, DateTimeOffset now,
        out LicenseState state, out string message)
    {
        // Accepts every token it can split and ignores the device ids; expiry after now gives
        // Active, expiry at or before now gives Expired.
        var parts = token.Split('|');
        var expires = DateTimeOffset.Parse(parts[1]);
        message = string.Empty;
        state = new LicenseState
        {
            Status = expires > now ? LicenseAccessStatus.Active : LicenseAccessStatus.Expired,
            PlanId = parts[0],
            IssuedUtc = DateTimeOffset.Parse(parts[2]),
            ExpiresUtc = expires
        };
        return true;
    }

    private sealed class ServerHandler(LicenseServiceTests owner) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request without content is recorded with an empty body.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            owner._requests.Add((request.RequestUri!.AbsolutePath, body));
            // The answer is picked by path, though every test here ignores it.
            var (status, json) = owner._answer(request.RequestUri.AbsolutePath);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    private sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        private DateTimeOffset _now = now;
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }
}
