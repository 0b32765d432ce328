#if APP_VARIANT_CLOUD
using System.Net.Http.Json;
using RadialMenuApp.Models;

namespace RadialMenuApp.Services;

public sealed record LicenseOperationResult(bool Ok, string Message, LicenseState State)
{
    public static LicenseOperationResult Success(LicenseState state, string message) => new(true, message, state);

    public static LicenseOperationResult Failure(string message, LicenseState state) =>
        new(false, message, state);
}

public sealed class StoredLicenseSession
{
    public string Token { get; set; } = string.Empty;

    public string LicenseKey { get; set; } = string.Empty;

    public string ServerBaseUrl { get; set; } = string.Empty;

    public int LeaseVersion { get; set; }

    public DateTimeOffset LastSyncUtc { get; set; }

    public DateTimeOffset LastKnownUtc { get; set; }

    public DateTimeOffset LastRefreshAttemptUtc { get; set; }

    public string InvalidationReason { get; set; } = string.Empty;
}
#endif
