/*
 * Guards license time checks: trusted time never precedes issue time, and a rollback means the
 * local clock trails the later of last-known and issue times by over five minutes.
 */
namespace RadialMenuApp.Services;

internal static class LicenseClockPolicy
{
    internal static DateTimeOffset TrustedTime(DateTimeOffset localUtc, DateTimeOffset issuedUtc)
    {
        return localUtc < issuedUtc ? issuedUtc : localUtc;
    }

    internal static bool IsRollback(
        DateTimeOffset localUtc,
        DateTimeOffset issuedUtc,
        DateTimeOffset lastKnownUtc)
    {
        DateTimeOffset trustedFloor = TrustedTime(lastKnownUtc, issuedUtc);
        return trustedFloor > localUtc && trustedFloor - localUtc > TimeSpan.FromMinutes(5);
    }
}
