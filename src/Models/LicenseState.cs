namespace RadialMenuApp.Models;

public enum LicenseAccessStatus
{
    NotStarted,
    Active,
    Expired,
    Invalid
}

/// <summary>What the licence allows right now, as evaluated from the stored session.</summary>
public sealed class LicenseState
{
    public static LicenseState NotStarted { get; } = new() { Status = LicenseAccessStatus.NotStarted };

    public LicenseAccessStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public string LicenseKey { get; init; } = string.Empty;
    public string PlanId { get; init; } = string.Empty;
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    /// <summary>The paid licence's own end, separate from the token's lease; null when it has none.</summary>
    public DateTimeOffset? LicenseExpiresUtc { get; init; }
    public bool OfflineAccess { get; init; }

    public bool IsTrial => string.Equals(PlanId, "trial", StringComparison.OrdinalIgnoreCase);
    public bool HasAccess => Status == LicenseAccessStatus.Active;

    /// <summary>Time left on the nearer of the two ends, never below zero.</summary>
    public TimeSpan RemainingAt(DateTimeOffset now)
    {
        var end = LicenseExpiresUtc is { } licenseEnd && licenseEnd < ExpiresUtc ? licenseEnd : ExpiresUtc;
        return end > now ? end - now : TimeSpan.Zero;
    }
}
