/*
 * Manages trial and paid license access on the client. The constructor loads a stored session and
 * checks its token against the device identity and the clock, producing the LicenseState that
 * gates the menu. Starting a trial, activating, refreshing and unbinding post JSON to the license
 * server, and all four wait on one semaphore, so only one of them changes _session and
 * CurrentState at a time. A successful response is validated, persisted and then re-evaluated into
 * CurrentState. Terminal server codes wipe the key and token and keep only the reason locally.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using RadialMenuApp.Localization;
using RadialMenuApp.Models;

namespace RadialMenuApp.Services;

/// <summary>Интерактивный жизненный цикл триала и активированной лицензии.</summary>
public sealed partial class LicenseService : IDisposable
{
    /// <summary>
    /// RefreshAsync skips the network while the last sync is younger than this, unless a paid
    /// online lease ends within RefreshBeforeExpiry.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Example: a paid online lease that expires in 2 days is refreshed even if it was synced an
    /// hour ago.
    /// </summary>
    private static readonly TimeSpan RefreshBeforeExpiry = TimeSpan.FromDays(3);
    private readonly DeviceIdentityService _deviceIdentity = new();
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Count of one serializes server operations. SemaphoreSlim is not reentrant, so code that
    /// already holds it must call SendCoreAsync and not SendAsync.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Can throw. SendCoreAsync lets the failure reach its own handler before committing anything,
    /// while TrySaveSession logs and swallows it.
    /// </summary>
    private readonly Action<StoredLicenseSession> _saveSession;
    /// <summary>
    /// Takes the token, the accepted device ids and the current time, and outputs either a parsed
    /// state or a failure message.
    /// </summary>
    private readonly LicenseSessionValidator _validateToken;
    private readonly TimeProvider _time;
    /// <summary>
    /// Null means nothing is stored. A session with an empty token marks an expired trial or a
    /// license invalidated by the server.
    /// </summary>
    private StoredLicenseSession? _session;

    public LicenseService(TimeProvider? time = null)
        : this(new LicenseStore(), time)
    {
    }

    /// <summary>
    /// A request that runs past the 8-second timeout surfaces as TaskCanceledException, which the
    /// send paths report as ServerUnreachable.
    /// </summary>
    private LicenseService(LicenseStore store, TimeProvider? time)
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(8) },
               store.Load, store.Save, time)
    {
    }

    /// <summary>
    /// The session is loaded once and evaluated here, so CurrentState is set before any caller
    /// reads it. Evaluation may rewrite and save the session.
    /// </summary>
    internal LicenseService(
        HttpClient client,
        Func<StoredLicenseSession?> loadSession,
        Action<StoredLicenseSession?> saveSession,
        TimeProvider? time = null,
        LicenseSessionValidator? validator = null)
    {
        _httpClient = client;
        _saveSession = saveSession;
        _validateToken = validator ?? LicenseTokenValidator.TryValidate;
        _time = time ?? TimeProvider.System;
        _session = loadSession();
        CurrentState = EvaluateSession();
    }

    /// <summary>
    /// Every time read goes through the provider, so a test clock controls expiry, rollback and
    /// refresh decisions.
    /// </summary>
    private DateTimeOffset UtcNow => _time.GetUtcNow();
    public TimeSpan RemainingAccess => CurrentState.RemainingAt(UtcNow);
    public LicenseState CurrentState { get; private set; }

    /// <summary>
    /// Меню можно открыть только при действующем доступе: офлайн-лицензия или ещё не истёкший срок.
    /// </summary>
    public bool CanOpenMenuNow
    {
        get
        {
            // Takes one snapshot, so all the checks see the same state even if an operation
            // replaces CurrentState in between.
            var state = CurrentState;
            if (!state.HasAccess) return false;
            // A paid offline license skips the expiry checks entirely.
            if (!state.IsTrial && state.OfflineAccess) return true;
            var now = UtcNow;
            // Both the lease expiry and, when present, the license end must be in the future. For
            // example, ExpiresUtc tomorrow with LicenseExpiresUtc yesterday gives false.
            return state.ExpiresUtc > now &&
                   (state.LicenseExpiresUtc is null || state.LicenseExpiresUtc.Value > now);
        }
    }

    /// <summary>
    /// Any stored key, trial or paid, blocks a trial. InvalidateLocalPremium clears the key, which
    /// makes this true again.
    /// </summary>
    public bool CanStartTrial => _session is null || string.IsNullOrWhiteSpace(_session.LicenseKey);
    public bool HasStoredLicense => _session is not null && !string.IsNullOrWhiteSpace(_session.LicenseKey);
    public string ServerBaseUrl => LicenseAuthority.GetServerBaseUrl();
    public string DeviceId => _deviceIdentity.GetIdentity().PrimaryDeviceId;
    public string DeviceName => _deviceIdentity.GetDeviceName();
    public string ActiveLicenseKey => _session?.LicenseKey ?? string.Empty;

    /// <summary>
    /// Sends no key, and isTrial selects trial-specific error text.
    /// </summary>
    public async Task<LicenseOperationResult> StartTrialAsync()
        => await SendAsync("api/license/trial/start", null, true);

    public async Task<LicenseOperationResult> ActivateAsync(string licenseKey)
        => await SendAsync("api/license/activate", licenseKey, false);

    /// <summary>Разрывает привязку текущего устройства через защищённую проверку сервера.</summary>
    public async Task<LicenseOperationResult> UnbindCurrentDeviceAsync()
    {
        // The gate stays held across the whole network round trip, so concurrent calls queue
        // behind it.
        await _operationGate.WaitAsync();
        try
        {
            // Only a paid session with both a key and a token can unbind. Trial or invalidated
            // sessions fail with NoPremiumHere and send nothing.
            if (_session is null || string.IsNullOrWhiteSpace(_session.LicenseKey) ||
                string.IsNullOrWhiteSpace(_session.Token) || CurrentState.IsTrial)
                return LicenseOperationResult.Failure(Strings.Get("NoPremiumHere"), CurrentState);

            var identity = _deviceIdentity.GetIdentity();
            var serverUrl = LicenseAuthority.GetServerBaseUrl();
            // Carries the stored token and lease version on top of the device description that the
            // other requests send.
            var request = new UnbindClientRequest(
                _session.LicenseKey, identity.PrimaryDeviceId, identity.AcceptedDeviceIds,
                _deviceIdentity.GetDeviceName(), GetArchitecture(), GetVersion(),
                _session.LeaseVersion, _session.Token);

            using var response = await _httpClient.PostAsJsonAsync(
                serverUrl + "/api/license/unbind", request);
            // Error statuses are still parsed, so their message code can be translated and checked
            // for terminal codes.
            var data = await response.Content.ReadFromJsonAsync(
                LicenseApiJsonContext.Default.LicenseServerResponse);
            if (!response.IsSuccessStatusCode || data is null || !data.Ok)
            {
                var message = TranslateServerMessage(data?.Message ?? string.Empty, false);
                // A terminal code drops local premium even though the unbind itself failed.
                if (IsTerminalRefreshError(data?.Message))
                    InvalidateLocalPremium(message);
                return LicenseOperationResult.Failure(message, CurrentState);
            }

            var success = Strings.Get("DeviceUnbound");
            // Success also wipes local premium, so later evaluations report Invalid with this
            // message.
            InvalidateLocalPremium(success);
            return LicenseOperationResult.Success(CurrentState, success);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Shows the InvalidOperationException's own message. The network, timeout and JSON
            // exceptions get the generic unreachable text.
            return LicenseOperationResult.Failure(
                exception is InvalidOperationException ? exception.Message : Strings.Get("ServerUnreachable"),
                CurrentState);
        }
        finally
        {
            // Releasing in finally frees the gate even when an exception outside the filter
            // propagates.
            _operationGate.Release();
        }
    }

    public async Task<LicenseOperationResult> RefreshAsync(bool force = false)
    {
        await _operationGate.WaitAsync();
        try
        {
            // An invalidated session has an empty key and fails here without a request.
            if (_session is null || string.IsNullOrWhiteSpace(_session.LicenseKey))
                return LicenseOperationResult.Failure(Strings.Get("LicenseNotActivated"), CurrentState);

            var now = UtcNow;
            // Example: synced 2 hours ago with a paid online lease ending in 10 days; 10 days is
            // beyond now plus 3, so no request is made. Trial and offline states within the
            // interval are skipped too. Once 6 hours pass, or with force, the request always goes
            // out.
            if (!force && now - _session.LastSyncUtc < RefreshInterval &&
                (CurrentState.IsTrial || CurrentState.OfflineAccess ||
                 CurrentState.ExpiresUtc > now.Add(RefreshBeforeExpiry)))
                return LicenseOperationResult.Success(CurrentState, Strings.Get("LicenseUpToDate"));

            // Вызываем внутреннюю логику без повторного захвата семафора:
            // SemaphoreSlim не реентерабелен, и повторное ожидание никогда бы не завершилось.
            return await SendCoreAsync("api/license/refresh", _session.LicenseKey, CurrentState.IsTrial,
                _session.LeaseVersion);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Runs without the gate. Returns true only when Status or ExpiresUtc differ, so a change in
    /// other fields alone returns false.
    /// </summary>
    public bool Reevaluate()
    {
        var previous = CurrentState;
        CurrentState = EvaluateSession();
        return previous.Status != CurrentState.Status ||
               previous.ExpiresUtc != CurrentState.ExpiresUtc;
    }

    /// <summary>Внешняя ссылка на выбор тарифа на собственном домене.</summary>
    public string GetPurchaseUrl()
    {
        // Any failure to get the base URL yields an empty string.
        try { return $"{LicenseAuthority.GetServerBaseUrl()}/#pricing"; }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Checks run in order: no session, tokenless session, token validation, then clock rollback.
    /// The first failure decides the state. It can also save the session, when it clears a leftover
    /// key or advances LastKnownUtc.
    /// </summary>
    private LicenseState EvaluateSession()
    {
        if (_session is null) return LicenseState.NotStarted;
        // Сессию без токена оставляем только для локального признака истёкшего триала,
        // чтобы второй старт был отклонён без повторного обращения к серверу.
        if (string.IsNullOrWhiteSpace(_session.Token))
        {
            // Сессия, аннулированная сервером, хранит только причину; оставшийся ключ удаляется.
            if (!string.IsNullOrWhiteSpace(_session.InvalidationReason))
            {
                if (!string.IsNullOrWhiteSpace(_session.LicenseKey))
                {
                    _session.LicenseKey = string.Empty;
                    TrySaveSession();
                }
                // LicenseKey is empty at this point because it was cleared just above.
                return new LicenseState
                {
                    Status = LicenseAccessStatus.Invalid,
                    Message = _session.InvalidationReason,
                    LicenseKey = _session.LicenseKey
                };
            }

            // A tokenless session without a reason counts as an expired trial only when the key
            // has a trial prefix. Any other such session is treated as never started.
            return IsTrialKey(_session.LicenseKey)
                ? new LicenseState
                {
                    Status = LicenseAccessStatus.Expired,
                    Message = Strings.Get("TrialFinishedDot"),
                    LicenseKey = _session.LicenseKey,
                    PlanId = "trial"
                }
                : LicenseState.NotStarted;
        }

        var now = UtcNow;
        var identity = _deviceIdentity.GetIdentity();
        // On failure the session is left untouched and the validator's message becomes the Invalid
        // state's text.
        if (!_validateToken(_session.Token, identity.AcceptedDeviceIds, now,
            out var state, out var message))
            return new LicenseState
            {
                Status = LicenseAccessStatus.Invalid,
                Message = message,
                LicenseKey = _session.LicenseKey
            };

        if (LicenseClockPolicy.IsRollback(now, state.IssuedUtc, _session.LastKnownUtc))
            return new LicenseState
            {
                Status = LicenseAccessStatus.Invalid,
                Message = Strings.Get("ClockChanged"),
                LicenseKey = _session.LicenseKey
            };

        // LastKnownUtc only moves forward, and only by more than a minute, to limit writes.
        // Example: stored 10:00 and trusted 10:00:40 saves nothing; trusted 10:01:30 saves.
        var trusted = LicenseClockPolicy.TrustedTime(now, state.IssuedUtc);
        if (trusted > _session.LastKnownUtc.AddMinutes(1))
        {
            _session.LastKnownUtc = trusted;
            TrySaveSession();
        }
        return state;
    }

    /// <summary>
    /// The trial and activation entry points use this wrapper. RefreshAsync already holds the gate
    /// and calls SendCoreAsync directly.
    /// </summary>
    private async Task<LicenseOperationResult> SendAsync(
        string endpoint, string? licenseKey, bool isTrial, int leaseVersion = 0)
    {
        await _operationGate.WaitAsync();
        try
        {
            return await SendCoreAsync(endpoint, licenseKey, isTrial, leaseVersion);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    private async Task<LicenseOperationResult> SendCoreAsync(
        string endpoint, string? licenseKey, bool isTrial, int leaseVersion)
    {
        try
        {
            var identity = _deviceIdentity.GetIdentity();
            var serverUrl = LicenseAuthority.GetServerBaseUrl();
            // The payload is declared as object, so System.Text.Json writes the runtime type's
            // properties. Keys are normalized, for example " abc-1 " becomes "ABC-1".
            object payload = endpoint.EndsWith("trial/start", StringComparison.Ordinal)
                ? new ClientRequest(
                    identity.PrimaryDeviceId, identity.AcceptedDeviceIds,
                    _deviceIdentity.GetDeviceName(),
                    GetArchitecture(), GetVersion())
                : new LicenseClientRequest((licenseKey ?? string.Empty).Trim().ToUpperInvariant(),
                    identity.PrimaryDeviceId, identity.AcceptedDeviceIds,
                    _deviceIdentity.GetDeviceName(),
                    GetArchitecture(), GetVersion(), leaseVersion);
            using var response = await _httpClient.PostAsJsonAsync(
                serverUrl + "/" + endpoint, payload);
            var data = await response.Content.ReadFromJsonAsync(
                LicenseApiJsonContext.Default.LicenseServerResponse);
            if (!response.IsSuccessStatusCode || data is null || !data.Ok)
            {
                var message = TranslateServerMessage(data?.Message ?? string.Empty, isTrial);
                // Only a paid refresh with a terminal code invalidates the session. Activation
                // failures with the same codes leave it untouched.
                if (endpoint.EndsWith("refresh", StringComparison.Ordinal) && !isTrial &&
                    IsTerminalRefreshError(data?.Message))
                    InvalidateLocalPremium(message);
                // Stores a tokenless session with the server's trial key. EvaluateSession then
                // reports an expired trial when that key has a trial prefix, and a non-empty key
                // makes CanStartTrial false.
                if (data?.Message == "trial_expired")
                {
                    CurrentState = new LicenseState
                    {
                        Status = LicenseAccessStatus.Expired,
                        Message = message,
                        LicenseKey = data.LicenseKey,
                        PlanId = "trial",
                        ExpiresUtc = data.ExpiresUtc
                    };
                    var blockedAt = UtcNow;
                    _session = new StoredLicenseSession
                    {
                        LicenseKey = data.LicenseKey,
                        ServerBaseUrl = serverUrl,
                        LeaseVersion = data.LeaseVersion,
                        LastSyncUtc = blockedAt,
                        LastKnownUtc = blockedAt,
                        LastRefreshAttemptUtc = blockedAt
                    };
                    TrySaveSession();
                }
                return LicenseOperationResult.Failure(message, CurrentState);
            }

            // The token is validated before anything is stored, so a rejected token leaves the
            // previous session and state in place.
            if (!_validateToken(data.Token, identity.AcceptedDeviceIds, UtcNow,
                out var parsed, out var validationMessage))
                return LicenseOperationResult.Failure(validationMessage, CurrentState);

            // Sync timestamps use the trusted time derived from the token's issue time, not the
            // raw local clock.
            var trusted = LicenseClockPolicy.TrustedTime(UtcNow, parsed.IssuedUtc);
            var newSession = new StoredLicenseSession
            {
                Token = data.Token,
                LicenseKey = data.LicenseKey,
                ServerBaseUrl = serverUrl,
                LeaseVersion = data.LeaseVersion,
                LastSyncUtc = trusted,
                LastKnownUtc = trusted,
                LastRefreshAttemptUtc = trusted
            };

            // Сначала фиксируем факт успешного сохранения, и только затем меняем состояние
            // приложения. Иначе при отказе хранилища UI уже разблокировался бы, но перезапуск
            // вернул бы старую сессию. Исключение ниже показывает пользователю честную ошибку.
            _saveSession(newSession);
            _session = newSession;
            // The state is re-derived from the stored session rather than taken from the parsed
            // value, so the rollback check and the LastKnownUtc update apply here too.
            CurrentState = EvaluateSession();

            // A valid token whose state grants no access still ends as a failure carrying that
            // state's message.
            return CurrentState.HasAccess
                ? LicenseOperationResult.Success(CurrentState,
                    CurrentState.IsTrial ? Strings.Get("TrialStarted") : Strings.Get("LicenseActivated"))
                : LicenseOperationResult.Failure(CurrentState.Message, CurrentState);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            return LicenseOperationResult.Failure(
                exception is InvalidOperationException ? exception.Message : Strings.Get("ServerUnreachable"),
                CurrentState);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException or System.Security.SecurityException)
        {
            // Storage failures from _saveSession land here, leaving the previous session and state
            // in place.
            Log.Warn("Не удалось сохранить активацию лицензии", exception);
            return LicenseOperationResult.Failure(Strings.Get("LicenseSaveFailed"), CurrentState);
        }
    }

    /// <summary>
    /// Best effort: on failure the in-memory session keeps its changes, and only a log entry
    /// records that it was not persisted.
    /// </summary>
    private void TrySaveSession()
    {
        try { if (_session is not null) _saveSession(_session); }
        catch (Exception ex) { Log.Warn("Не удалось сохранить состояние лицензии", ex); }
    }

    /// <summary>Сервер перепривязал/анулировал лицензию — немедленно запираем доступ здесь, без таймаута.</summary>
    private void InvalidateLocalPremium(string message)
    {
        // With no session there is nothing to invalidate, and CurrentState stays as it was.
        if (_session is null) return;
        _session.Token = string.Empty;
        _session.LicenseKey = string.Empty;
        _session.InvalidationReason = message;
        _session.LastRefreshAttemptUtc = UtcNow;
        CurrentState = new LicenseState
        {
            Status = LicenseAccessStatus.Invalid,
            Message = message,
            LicenseKey = _session.LicenseKey
        };
        TrySaveSession();
    }

    /// <summary>Терминальные коды refresh: ключ привязан к другому устройству или лицензия отозвана/не найдена.</summary>
    private static bool IsTerminalRefreshError(string? code) =>
        code is "license_bound_to_another_device" or "lease_outdated" or "license_not_found";

    /// <summary>
    /// Either prefix counts, compared case-insensitively.
    /// </summary>
    private static bool IsTrialKey(string licenseKey) =>
        licenseKey.StartsWith("RADIALY-TRIAL-", StringComparison.OrdinalIgnoreCase) ||
        licenseKey.StartsWith("RADIAL-TRIAL-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, Architecture.X64 becomes "x64".
    /// </summary>
    private static string GetArchitecture() => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    private static string GetVersion() => AppVersionInfo.Current;

    /// <summary>
    /// Unknown codes, including the empty code used when no body was parsed, fall back to generic
    /// trial or activation text.
    /// </summary>
    private static string TranslateServerMessage(string code, bool trial) => code switch
    {
        "trial_expired" => Strings.Get("TrialAlreadyUsed"),
        "license_not_found" => Strings.Get("KeyNotFound"),
        "license_bound_to_another_device" => Strings.Get("KeyUsedElsewhere"),
        "lease_outdated" => Strings.Get("LicenseStale"),
        "license_proof_invalid" => Strings.Get("BindingUnconfirmed"),
        "device_id_invalid" => Strings.Get("DeviceUnknown"),
        _ => trial ? Strings.Get("TrialStartFailed") : Strings.Get("ActivationFailed")
    };

    /// <summary>Контекст source generation для разбора ответов сервера лицензий.</summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString)]
    [JsonSerializable(typeof(LicenseServerResponse))]
    private sealed partial class LicenseApiJsonContext : JsonSerializerContext;

    /// <summary>
    /// These records are sent through PostAsJsonAsync, while responses are read only through the
    /// context above.
    /// </summary>
    private record ClientRequest(
        string DeviceId, IReadOnlyList<string> DeviceIdAliases, string DeviceName,
        string Architecture, string AppVersion);

    private record LicenseClientRequest(
        string LicenseKey, string DeviceId, IReadOnlyList<string> DeviceIdAliases,
        string DeviceName, string Architecture, string AppVersion, int LeaseVersion)
        : ClientRequest(DeviceId, DeviceIdAliases, DeviceName, Architecture, AppVersion);

    /// <summary>
    /// Adds the token on top of the license request fields.
    /// </summary>
    private sealed record UnbindClientRequest(
        string LicenseKey, string DeviceId, IReadOnlyList<string> DeviceIdAliases,
        string DeviceName, string Architecture, string AppVersion, int LeaseVersion,
        string Token)
        : LicenseClientRequest(LicenseKey, DeviceId, DeviceIdAliases,
            DeviceName, Architecture, AppVersion, LeaseVersion);

    /// <summary>
    /// Names are matched case-insensitively and numbers may arrive as strings. Missing fields keep
    /// their defaults: empty strings, zero, and default DateTimeOffset.
    /// </summary>
    private sealed class LicenseServerResponse
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = string.Empty;
        public string Token { get; init; } = string.Empty;
        public string LicenseKey { get; init; } = string.Empty;
        public int LeaseVersion { get; init; }
        public DateTimeOffset ExpiresUtc { get; init; }
    }

    /// <summary>
    /// Also disposes an HttpClient passed to the internal constructor.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _operationGate.Dispose();
    }
}
