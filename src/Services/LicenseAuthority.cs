/*
 * Resolves the license server's settings: the trusted public key PEM, read from an embedded
 * resource once on first use, and the server's base URL, taken from environment variables or
 * assembly metadata. The base URL must be absolute and HTTPS, with plain HTTP allowed only for
 * loopback hosts. It is cut down to scheme, host and port. Download URLs are resolved against that
 * base and rejected unless scheme, host and port all match it.
 */
using System.IO;
using System.Reflection;

namespace RadialMenuApp.Services;

public static class LicenseAuthority
{
    private static readonly Lazy<string> PublicKey = new(LoadPublicKey);
    private const string MetadataKey = "LicenseServerBaseUrl";

    public static string GetTrustedPublicKeyPem()
    {
        return PublicKey.Value;
    }

    public static string GetServerBaseUrl()
    {
        // A first variable that is set but blank still stops the second from being read, and the
        // value then falls through to assembly metadata.
        string? configured = Environment.GetEnvironmentVariable("RADIALY_SERVER_URL")
            ?? Environment.GetEnvironmentVariable("RADIAL_MENU_SERVER_URL");
        string value = string.IsNullOrWhiteSpace(configured)
            ? Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => string.Equals(attribute.Key, MetadataKey, StringComparison.Ordinal))?.Value
              ?? string.Empty
            : configured;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri))
            throw new InvalidOperationException(Localization.Strings.Get("ServerUrlMissing"));
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidOperationException(Localization.Strings.Get("ServerMustBeHttps"));
        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public static string NormalizeDownloadUrl(string value)
    {
        var baseUri = new Uri(GetServerBaseUrl(), UriKind.Absolute);
        // Relative values resolve against the base URL. Absolute values must keep its scheme, host
        // and port, so a link to any other origin throws.
        if (!Uri.TryCreate(baseUri, value, out Uri? normalized) ||
            !string.Equals(normalized.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(normalized.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase) ||
            normalized.Port != baseUri.Port)
        {
            throw new InvalidOperationException(Localization.Strings.Get("UpdateInvalidSource"));
        }
        return normalized.AbsoluteUri;
    }

    private static string LoadPublicKey()
    {
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Radialy.Security.trusted-license-public.pem")
            ?? throw new InvalidOperationException(Localization.Strings.Get("PublicKeyMissing"));
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Trim();
    }
}
