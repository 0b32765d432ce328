using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;

namespace RadialMenuApp.Services;

public delegate bool LicenseSessionValidator(
    string token, IReadOnlyList<string> acceptedDeviceIds, DateTimeOffset now,
    out LicenseState state, out string message);

/// <summary>
/// Checks a server token, base64url(payload JSON) "." base64url(signature), signed with ECDSA
/// P-256/SHA-256 by the licence server's key.
/// </summary>
public static class LicenseTokenValidator
{
    private static readonly JsonSerializerOptions PayloadOptions = new(JsonSerializerDefaults.Web);

    public static bool TryValidate(
        string token, IReadOnlyList<string> acceptedDeviceIds, DateTimeOffset now,
        out LicenseState state, out string message)
    {
        state = LicenseState.NotStarted;
        message = Strings.Get("LicenseTokenInvalid");
        var parts = (token ?? string.Empty).Split('.');
        byte[] payloadBytes, signature;
        try
        {
            if (parts.Length != 2) return false;
            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            return false;
        }

        TokenPayload? payload;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(LicenseAuthority.GetTrustedPublicKeyPem());
            // The signature covers the encoded first part exactly as it was sent.
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
                return false;
            payload = JsonSerializer.Deserialize<TokenPayload>(payloadBytes, PayloadOptions);
        }
        catch (InvalidOperationException exception)
        {
            // No trusted key in this build: nothing can be verified, and the reason is shown as is.
            message = exception.Message;
            return false;
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or JsonException)
        {
            return false;
        }

        if (payload is null) return false;
        if (!acceptedDeviceIds.Contains(payload.DeviceId, StringComparer.OrdinalIgnoreCase))
        {
            message = Strings.Get("KeyUsedElsewhere");
            return false;
        }

        var expired = payload.ExpiresUtc <= now || payload.LicenseExpiresUtc is { } end && end <= now;
        message = expired
            ? Strings.Get(string.Equals(payload.PlanId, "trial", StringComparison.OrdinalIgnoreCase) ? "TrialFinishedDot" : "LicenseExpired")
            : string.Empty;
        state = new LicenseState
        {
            Status = expired ? LicenseAccessStatus.Expired : LicenseAccessStatus.Active,
            Message = message,
            LicenseKey = payload.LicenseKey,
            PlanId = payload.PlanId,
            IssuedUtc = payload.IssuedUtc,
            ExpiresUtc = payload.ExpiresUtc,
            LicenseExpiresUtc = payload.LicenseExpiresUtc,
            OfflineAccess = payload.OfflineAccess
        };
        return true;
    }

    private sealed record TokenPayload(
        string LicenseKey, string PlanId, string DeviceId, DateTimeOffset IssuedUtc,
        DateTimeOffset ExpiresUtc, DateTimeOffset? LicenseExpiresUtc, bool OfflineAccess);
}
