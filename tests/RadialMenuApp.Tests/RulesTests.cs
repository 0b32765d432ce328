/*
 * Checks rules the licence client and the app rely on. LicenseAuthority derives a base address
 * from the server environment variable and accepts download links only on that address.
 * LicenseTokenValidator refuses tokens that are malformed or lack the trusted key, Strings chooses
 * a language with fallbacks, and AppConfig survives a file round trip and repairs bad values. The
 * licence and string classes restore process-wide state in Dispose so later tests, including
 * LicenseServiceTests, see the English language and the server address they expect.
 */
using System.Globalization;
using System.IO;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;
using RadialMenuApp.Services;

namespace RadialMenuApp.Tests;

public sealed class LicenseAuthorityTests : IDisposable
{
    public LicenseAuthorityTests() => Strings.SetLanguage(Strings.English);

    /// <summary>
    /// Puts back the server address LicenseServiceTests uses, since each test here overwrites it.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", "http://127.0.0.1:5080");

    [Fact]
    public void ServerUrl_NeedsHttpsExceptOnLoopback()
    {
        Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", "https://licence.example/api/");
        // Any path in the setting is dropped: a trailing "/api/" leaves scheme and host only.
        Assert.Equal("https://licence.example", LicenseAuthority.GetServerBaseUrl());

        // Plain HTTP is refused on a non-loopback host.
        Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", "http://licence.example");
        Assert.Equal(Strings.Get("ServerMustBeHttps"),
            Assert.Throws<InvalidOperationException>(LicenseAuthority.GetServerBaseUrl).Message);

        // A value that does not parse as an address is reported as missing, not as insecure.
        Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", "not a url");
        Assert.Equal(Strings.Get("ServerUrlMissing"),
            Assert.Throws<InvalidOperationException>(LicenseAuthority.GetServerBaseUrl).Message);
    }

    [Fact]
    public void NormalizeDownloadUrl_AcceptsOnlyTheServersOwnAddresses()
    {
        Environment.SetEnvironmentVariable("RADIALY_SERVER_URL", "https://licence.example");

        // A relative path is joined to the server base.
        Assert.Equal("https://licence.example/download/app.zip", LicenseAuthority.NormalizeDownloadUrl("/download/app.zip"));
        // The host is compared without regard to case and comes back lower-cased; another host or
        // plain HTTP is refused.
        Assert.Equal("https://licence.example/a.zip", LicenseAuthority.NormalizeDownloadUrl("https://LICENCE.example/a.zip"));
        Assert.Throws<InvalidOperationException>(() => LicenseAuthority.NormalizeDownloadUrl("https://other.example/a.zip"));
        Assert.Throws<InvalidOperationException>(() => LicenseAuthority.NormalizeDownloadUrl("http://licence.example/a.zip"));
    }

    [Fact]
    public void TokenValidator_RefusesMalformedTokensAndAnyTokenWithoutTheTrustedKey()
    {
        string[] devices = ["device"];

        // A token without a separator fails as malformed.
        Assert.False(LicenseTokenValidator.TryValidate("no-signature", devices, DateTimeOffset.UtcNow, out _, out var malformed));
        Assert.Equal(Strings.Get("LicenseTokenInvalid"), malformed);

        // A token of two dot-separated parts passes the shape check and is refused with the
        // missing-key message; the state it returns grants no access.
        Assert.False(LicenseTokenValidator.TryValidate("eyJwbGFuSWQiOiJwcm8ifQ.c2ln", devices, DateTimeOffset.UtcNow,
            out var state, out var noKey));
        Assert.Equal(Strings.Get("PublicKeyMissing"), noKey);
        Assert.False(state.HasAccess);
    }
}

public sealed class StringsTests : IDisposable
{
    /// <summary>
    /// Tests switch the shared language, so English is restored afterwards.
    /// </summary>
    public void Dispose() => Strings.SetLanguage(Strings.English);

    [Fact]
    public void ResolveLanguage_PrefersASupportedChoiceThenTheSystem()
    {
        var portugal = CultureInfo.GetCultureInfo("pt-PT");

        Assert.Equal("de", Strings.ResolveLanguage("de", portugal));
        // A system choice under a Portugal culture resolves to the one Portuguese variant offered.
        Assert.Equal("pt-BR", Strings.ResolveLanguage(Strings.SystemLanguage, portugal));
        // An unknown choice falls back to the system culture's language, so French Canada gives
        // French.
        Assert.Equal("fr", Strings.ResolveLanguage("klingon", CultureInfo.GetCultureInfo("fr-CA")));
        // No choice and an unsupported system language end in English.
        Assert.Equal(Strings.English, Strings.ResolveLanguage(null, CultureInfo.GetCultureInfo("ja-JP")));
    }

    [Fact]
    public void EveryLanguageHasItsOwnText()
    {
        var texts = new[] { "en", "ru", "de", "es", "pt-BR", "fr" }.Select(language =>
        {
            Strings.SetLanguage(language);
            return Strings.Get("TrialStarted");
        }).ToList();

        Assert.Equal("Trial started.", texts[0]);
        // Six distinct texts show that no language falls back to another's wording.
        Assert.Equal(6, texts.Distinct().Count());
    }

    [Fact]
    public void MissingKey_ShowsTheKey() => Assert.Equal("NoSuchKey", Strings.Get("NoSuchKey"));
}

public sealed class AppConfigTests
{
    [Fact]
    public void SavedConfig_LoadsBack()
    {
        // A new GUID folder that does not exist yet, so Save has to create it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json");
        var config = new AppConfig { MenuAnimation = "Iris", MagneticHover = true };
        config.Items[0] = new MenuItemConfig
        {
            DisplayName = "Tools",
            Children = [new MenuItemConfig { DisplayName = "Site", Path = "https://example.org" }]
        };
        config.Save(path);

        var loaded = AppConfig.Load(path);
        Directory.Delete(Path.GetDirectoryName(path)!, true);

        Assert.Equal("Iris", loaded.GetMenuAnimation());
        Assert.True(loaded.MagneticHover);
        // Only the first item was set, yet the full default petal count comes back, with the
        // untouched items empty.
        Assert.Equal(AppConfig.DefaultPetalCount, loaded.Items.Count);
        Assert.True(loaded.Items[0].HasChildren);
        Assert.False(loaded.Items[1].HasPath);
    }

    [Fact]
    public void UnknownOrDamagedValues_FallBackToDefaults()
    {
        var config = new AppConfig
        {
            MenuAnimation = "Spin", CloseEffect = "Fire", PetalShape = "Star", MenuSize = 5000, DustAmount = -1
        };

        // Unknown names fall back to their defaults, an oversized menu returns the default size,
        // and a negative dust amount comes back as 1.
        Assert.Equal("Fan", config.GetMenuAnimation());
        Assert.Equal("Dust", config.GetCloseEffect());
        Assert.Equal("Sharp", config.GetPetalShape());
        Assert.Equal(AppConfig.DefaultMenuSize, config.GetMenuSize());
        Assert.Equal(1, config.GetDustAmount());

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        // An unparseable file loads as a default config instead of throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Equal(AppConfig.DefaultPetalCount, AppConfig.Load(path).Items.Count);
        File.Delete(path);
    }
}
