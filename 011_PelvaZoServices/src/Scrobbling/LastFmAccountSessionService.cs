/*
 * Keeps one Last.fm session for the player. It stores the API key, shared secret and session key
 * through the credential provider, and publishes an immutable LastFmAccountState built from the
 * preference row, those credentials and a session binding found by their SHA-256 fingerprint.
 * Authorization runs in order: BeginAuthenticationAsync gets a token and returns the approval URL,
 * CompleteAuthenticationAsync exchanges it for a session key, and verification then calls
 * user.getInfo to bind the fingerprint to an account key and claim pending scrobbles. MutationGate
 * serializes every state change. _version lets work that is in flight notice it was superseded.
 * Changed is raised only after the gate is released.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime;
using System.Net.Http;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Scrobbling;

/// <summary>
/// Signed network calls never await a response while holding MutationGate; they take it briefly to
/// snapshot or recheck state around each call.
/// </summary>
public sealed class LastFmAccountSessionService : ILastFmAccountSessionService
{
    /// <summary>
    /// These three resources must all hold non-blank values before ReadCredentials returns a
    /// Credentials object.
    /// </summary>
    internal const string KeyResource = "MusicPlayer:LastFm";
    internal const string SecretResource = "MusicPlayer:LastFmSharedSecret";
    internal const string SessionResource = "MusicPlayer:LastFmSessionKey";
    private readonly IHttpClientFactory _http;
    private readonly ApiRateLimiter _limiter;
    private readonly IApiCredentialProvider _credentials;
    private readonly IDbContextFactory<PelvaZoDbContext> _db;
    private readonly ILogger<LastFmAccountSessionService> _logger;
    private readonly IConnectivityService? _connectivity;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Incremented when the fingerprint changes, on disconnect and on each new authorization;
    /// captured values are compared later to drop stale results.
    /// </summary>
    private long _version;
    /// <summary>
    /// Incremented each time a refresh sees scrobbling switch from enabled to disabled, and copied
    /// into the published state.
    /// </summary>
    private long _consentGeneration;
    /// <summary>
    /// Set by BeginAuthenticationAsync and read by CompleteAuthenticationAsync; a non-null token
    /// marks an authorization in progress.
    /// </summary>
    private string? _pendingToken, _pendingKey, _pendingSecret;
    /// <summary>
    /// The fingerprint that failed verification with a permanent error; automatic verification
    /// skips it until the fingerprint changes.
    /// </summary>
    private string? _blockedFingerprint;
    /// <summary>
    /// Earliest time for the next automatic verification attempt; the default value means there is
    /// no wait.
    /// </summary>
    private DateTimeOffset _retryAfter;
    /// <summary>
    /// Replaced as a whole, never mutated, so readers of State always see a consistent snapshot.
    /// </summary>
    private LastFmAccountState _state = new(false, null, null, null, 0, null);
    /// <summary>
    /// The last state sent to subscribers; both start equal, so a Notify with no real change raises
    /// nothing.
    /// </summary>
    private LastFmAccountState _lastNotified = new(false, null, null, null, 0, null);
    /// <summary>
    /// Guards _version, the pending fields, writes to _state and all credential and database
    /// mutations.
    /// </summary>
    internal readonly SemaphoreSlim MutationGate = new(1, 1);
    /// <summary>
    /// Allows only one verification at a time, so concurrent callers do not issue duplicate
    /// user.getInfo requests.
    /// </summary>
    private readonly SemaphoreSlim _verificationGate = new(1, 1);
    public LastFmAccountSessionService(IHttpClientFactory http, ApiRateLimiter limiter,
        IApiCredentialProvider credentials, IDbContextFactory<PelvaZoDbContext> db,
        ILogger<LastFmAccountSessionService> logger, IConnectivityService? connectivity = null,
        TimeProvider? clock = null)
    {
        _http = http; _limiter = limiter; _credentials = credentials; _db = db; _logger = logger;
        _connectivity = connectivity; _clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// Lock-free read; pairs with the Volatile.Write calls that publish new states.
    /// </summary>
    public LastFmAccountState State => Volatile.Read(ref _state);
    public event EventHandler? Changed;
    /// <summary>
    /// NUL separators keep the fields apart, so ("ab","c",s) and ("a","bc",s) hash differently; the
    /// result is 64 uppercase hex characters.
    /// </summary>
    public static string FingerprintFor(string apiKey, string sessionKey, string secret)
        => Hash(apiKey + "\0" + sessionKey + "\0" + secret);
    /// <summary>
    /// Trimmed and lower-cased, so " Alice " and "alice" registered at the same second give the
    /// same key.
    /// </summary>
    public static string AccountKeyFor(string username, long registered)
        => Hash(username.Trim().ToLowerInvariant() + "\0" + registered.ToString(CultureInfo.InvariantCulture));
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    internal sealed record Credentials(string ApiKey, string SessionKey, string Secret)
    { public string Fingerprint => FingerprintFor(ApiKey, SessionKey, Secret); }
    /// <summary>
    /// Returns null when any of the three values is absent or blank; it is synchronous, so async
    /// callers sometimes wrap it in Task.Run.
    /// </summary>
    internal Credentials? ReadCredentials()
    {
        if (!_credentials.HasCredential(KeyResource) || !_credentials.HasCredential(SessionResource) ||
            !_credentials.HasCredential(SecretResource)) return null;
        var key = _credentials.GetCredential(KeyResource);
        var session = _credentials.GetCredential(SessionResource);
        var secret = _credentials.GetCredential(SecretResource);
        return string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(secret)
            ? null : new Credentials(key, session, secret);
    }
    /// <summary>
    /// Notify runs after the gate is released, so handlers may call back into this service.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try { await RefreshLockedAsync(ct).ConfigureAwait(false); }
        finally { MutationGate.Release(); }
        Notify();
    }
    /// <summary>
    /// Caller must hold MutationGate. Rebuilds the state from the database and the credential
    /// store; an absent preference row reads as disabled.
    /// </summary>
    internal async Task RefreshLockedAsync(CancellationToken ct)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var enabled = await db.UserPreferences.Select(p => p.EnableLastFmScrobbling).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        var credentials = await Task.Run(ReadCredentials, ct).ConfigureAwait(false);
        var fingerprint = credentials?.Fingerprint;
        var binding = fingerprint is null
            ? null : await db.LastFmSessionBindings.AsNoTracking()
                .FirstOrDefaultAsync(b => b.SessionFingerprint == fingerprint, ct).ConfigureAwait(false);
        var previous = State;
        // Counts only the enabled-to-disabled transition; turning scrobbling on does not change
        // the generation.
        if (previous.Enabled && !enabled) _consentGeneration++;
        // A new or removed session invalidates in-flight work and clears the back-off and block
        // that applied to the old fingerprint.
        if (previous.SessionFingerprint != fingerprint)
        {
            _version++;
            _retryAfter = default;
            _blockedFingerprint = null;
        }
        // An earlier verification error survives only while the fingerprint is unchanged and still
        // unbound; a new session or a found binding clears it.
        Volatile.Write(ref _state, new LastFmAccountState(enabled, fingerprint,
            binding?.AccountKey, binding?.Username, _consentGeneration,
            fingerprint == previous.SessionFingerprint && binding is null ? previous.VerificationError : null));
    }
    /// <summary>
    /// Interlocked.Exchange compares the previous notified state by record equality, so equal
    /// snapshots are not announced twice.
    /// </summary>
    private void Notify()
    {
        var state = State;
        if (Interlocked.Exchange(ref _lastNotified, state) == state) return;
        // Each handler is called on its own, so one failing subscriber is logged without stopping
        // the rest.
        foreach (var sub in Changed?.GetInvocationList() ?? [])
        {
            // No event ever runs while owning MutationGate or inside the database.
            try { ((EventHandler)sub)(this, EventArgs.Empty); }
            catch (Exception ex) { _logger.LogWarning(ex, "Last.fm state subscriber failed"); }
        }
    }
    /// <summary>
    /// Automatic path: respects the enabled flag, the blocked fingerprint and the five-minute
    /// back-off.
    /// </summary>
    public Task<bool> VerifyAsync(CancellationToken ct = default) => VerifyCoreAsync(false, ct);
    /// <summary>
    /// Returns true only when the current session ends up bound to an account; failures are
    /// recorded in the state instead of thrown, except caller cancellation.
    /// </summary>
    private async Task<bool> VerifyCoreAsync(bool explicitRequest, CancellationToken ct)
    {
        await _verificationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-projects first, so an already-bound session returns true without a network call.
            await InitializeAsync(ct).ConfigureAwait(false);
            var state = State;
            if (state.AccountKey is not null) return true;
            // Because && binds tighter, this reads as (offline) or (automatic run while scrobbling
            // is off).
            if (_connectivity is not null && !_connectivity.IsEffectivelyOnline ||
                (!explicitRequest && !state.Enabled)) return false;
            var credentials = ReadCredentials();
            // The store changed since the refresh, so this state's fingerprint no longer describes
            // the stored credentials.
            if (credentials is null || credentials.Fingerprint != state.SessionFingerprint) return false;
            if (!explicitRequest && (_blockedFingerprint == credentials.Fingerprint || _clock.GetUtcNow() < _retryAfter)) return false;
            // The version is snapshotted under the gate; after the network call it shows whether a
            // disconnect, a new authorization or a credential change happened in between.
            await MutationGate.WaitAsync(ct).ConfigureAwait(false);
            long version;
            try { version = _version; }
            finally { MutationGate.Release(); }
            try
            {
                // Automatic runs pass requireEnabled, so the request is abandoned if scrobbling is
                // disabled before sending.
                var root = await ReadApiAsync(new SortedDictionary<string, string>
                { ["method"] = "user.getInfo", ["api_key"] = credentials.ApiKey, ["sk"] = credentials.SessionKey },
                    credentials.Secret, credentials.Fingerprint, version, !explicitRequest, ct).ConfigureAwait(false);
                var user = root.GetProperty("user");
                var name = user.GetProperty("name").GetString();
                var registeredProp = user.GetProperty("registered").GetProperty("unixtime");
                // unixtime may arrive as a JSON string or number; NumberStyles.None rejects signs
                // and spaces, so "-5" and " 12" fail, and the check below rejects "0".
                var registeredText = registeredProp.ValueKind == JsonValueKind.String ? registeredProp.GetString() : registeredProp.GetRawText();
                if (string.IsNullOrWhiteSpace(name) || !long.TryParse(registeredText, NumberStyles.None, CultureInfo.InvariantCulture, out var registered) || registered <= 0)
                    throw new InvalidDataException("Last.fm account identity was incomplete.");
                var account = AccountKeyFor(name, registered);
                await MutationGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Recheck after the network call; if the connection was replaced meanwhile,
                    // the identity is discarded with no error recorded.
                    if (version != _version || ReadCredentials()?.Fingerprint != credentials.Fingerprint)
                        return false;
                    await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
                    // Non-relational providers get no transaction, and their changes are applied
                    // by the single SaveChangesAsync call.
                    IDbContextTransaction? transaction = db.Database.IsRelational()
                        ? await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false) : null;
                    try
                    {
                        // An existing binding with the same account is kept as is; a different
                        // account aborts the save and is recorded as a transient failure below.
                        var existing = await db.LastFmSessionBindings.FindAsync([credentials.Fingerprint], ct).ConfigureAwait(false);
                        if (existing is null)
                            db.LastFmSessionBindings.Add(new LastFmSessionBinding
                            {
                                SessionFingerprint = credentials.Fingerprint, AccountKey = account, Username = name,
                                RegisteredUnixTime = registered, VerifiedAt = _clock.GetUtcNow().UtcDateTime
                            });
                        else if (existing.AccountKey != account)
                            throw new InvalidDataException("A verified session changed account identity.");
                        // Plays queued under this session before its identity was known now become
                        // owned by the verified account.
                        foreach (var row in await db.PendingScrobbles.Where(p =>
                            p.OwnerAccountKey == null && p.OwnerSessionFingerprint == credentials.Fingerprint).ToListAsync(ct).ConfigureAwait(false))
                            row.OwnerAccountKey = account;
                        var preferences = await db.UserPreferences.FirstOrDefaultAsync(ct).ConfigureAwait(false);
                        if (preferences is not null) preferences.LastFmUsername = name;
                        await db.SaveChangesAsync(ct).ConfigureAwait(false);
                        if (transaction is not null) await transaction.CommitAsync(ct).ConfigureAwait(false);
                        // Refreshing makes the new binding visible in State, with AccountKey set
                        // and the error cleared.
                        await RefreshLockedAsync(ct).ConfigureAwait(false); _retryAfter = default;
                    }
                    finally { if (transaction is not null) await transaction.DisposeAsync(); }
                }
                finally { MutationGate.Release(); }
                Notify(); return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The caller's token is not used here, so a failure is still recorded even if
                // cancellation arrives now.
                await MutationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    // A failure from a session that has since been replaced is not written onto
                    // the new state.
                    if (version == _version && State.SessionFingerprint == credentials.Fingerprint)
                    {
                        _retryAfter = _clock.GetUtcNow().AddMinutes(5);
                        // Codes 11, 16 and 29 count as transient; any other Last.fm error code
                        // blocks this fingerprint. Transport, timeout and parse failures only set
                        // the back-off.
                        var permanent = ex is LastFmReadException { Code: not (11 or 16 or 29) };
                        if (permanent) _blockedFingerprint = credentials.Fingerprint;
                        Volatile.Write(ref _state, State with
                        { VerificationError = permanent
                            ? "Reconnect to verify your Last.fm account." : "Verification failed; retrying when online." });
                    }
                }
                finally { MutationGate.Release(); }
                Notify();
                // Only the exception type is logged, not its message.
                _logger.LogWarning("Last.fm account verification failed ({ErrorType}); plays remain held", ex.GetType().Name);
                return false;
            }
        }
        finally { _verificationGate.Release(); }
    }
    /// <summary>
    /// A null or blank key or secret leaves the stored value unchanged.
    /// </summary>
    public Task SaveSettingsAsync(bool enabled, string? apiKey = null, string? secret = null, CancellationToken ct = default)
        => SaveSettingsCoreAsync(enabled, apiKey, secret, ct);
    /// <summary>
    /// A null enabled leaves the preference row untouched; BeginAuthenticationAsync uses this to
    /// store credentials only.
    /// </summary>
    private async Task SaveSettingsCoreAsync(bool? enabled, string? apiKey, string? secret, CancellationToken ct)
    {
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            try
            {
                // The key is stored before the secret, so a failed secret write leaves the new key
                // in place.
                await Task.Run(() => { StoreChecked(KeyResource, apiKey); StoreChecked(SecretResource, secret); }, ct).ConfigureAwait(false);
                await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
                // FirstAsync throws when no preference row exists; the finally block still
                // refreshes the state.
                var preferences = await db.UserPreferences.FirstAsync(ct).ConfigureAwait(false);
                if (enabled is { } value) preferences.EnableLastFmScrobbling = value;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                // Partial/failed persistence operations may already have been committed;
                // the projection must describe what remains.
                await RefreshLockedAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally { MutationGate.Release(); Notify(); }
    }
    /// <summary>
    /// Blank values are skipped. A read-back mismatch throws IOException after the store call.
    /// </summary>
    private void StoreChecked(string resource, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Only a read-back proves the secret exists safely.
        _credentials.StoreCredential(resource, "PelvaZo", value);
        if (_credentials.GetCredential(resource) != value)
            throw new IOException("Last.fm credentials could not be saved.");
    }
    /// <summary>
    /// Bumping _version makes pending authorizations and verifications fail their version checks.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _version++; _pendingToken = null;
            await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
            var prefs = await db.UserPreferences.FirstAsync(ct).ConfigureAwait(false);
            prefs.EnableLastFmScrobbling = false; prefs.LastFmUsername = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            // Refreshing here publishes the disabled state before the session removal is
            // attempted, so a failed removal still leaves scrobbling off.
            await RefreshLockedAsync(ct).ConfigureAwait(false);

            await Task.Run(() => _credentials.RemoveCredential(SessionResource), ct).ConfigureAwait(false);
            await RefreshLockedAsync(ct).ConfigureAwait(false);
            // The session key is still present, so the caller is told even though everything else
            // succeeded.
            if (_credentials.HasCredential(SessionResource))
                throw new IOException("Scrobbling is disabled, but the stored session could not be removed.");
        }
        finally
        {
            // The nested finally releases the gate and notifies even if this last refresh throws.
            try { await RefreshLockedAsync(CancellationToken.None).ConfigureAwait(false); }
            finally { MutationGate.Release(); Notify(); }
        }
    }
    /// <summary>
    /// Returns the Last.fm approval URL; the user must approve it before
    /// CompleteAuthenticationAsync can obtain a session.
    /// </summary>
    public async Task<Uri> BeginAuthenticationAsync(string apiKey, string secret, CancellationToken ct = default)
    {
        // Persist API credentials before authorizing, so an interrupted
        // authorization never loses a recoverable secret.
        await SaveSettingsCoreAsync(null, apiKey, secret, ct).ConfigureAwait(false);
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        long version;
        try
        {
            // Starting a new authorization supersedes any earlier one and any verification still
            // waiting for a response.
            _version++;
            version = _version;
            _pendingToken = null;
            _pendingKey = apiKey;
            _pendingSecret = secret;
        }
        finally { MutationGate.Release(); }
        var root = await ReadApiAsync(new SortedDictionary<string, string>
        { ["method"] = "auth.getToken", ["api_key"] = apiKey }, secret, null, version, false, ct).ConfigureAwait(false);
        var token = root.GetProperty("token").GetString();
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidDataException("Last.fm did not return an authorization token.");
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A later Begin or a Disconnect ran while the token was being fetched.
            if (version != _version) throw new OperationCanceledException("Authorization was replaced.");
            _pendingToken = token;
        }
        finally { MutationGate.Release(); }
        // Both values are escaped so they cannot break the query string.
        return new Uri("https://www.last.fm/api/auth/?api_key=" + Uri.EscapeDataString(apiKey) + "&token=" + Uri.EscapeDataString(token));
    }
    /// <summary>
    /// Requires an earlier BeginAuthenticationAsync. It exchanges the pending token for a session
    /// key, stores it, and then forces an explicit verification.
    /// </summary>
    public async Task CompleteAuthenticationAsync(CancellationToken ct = default)
    {
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        string key, secret, token; long version;
        try
        {
            token = _pendingToken ?? throw new InvalidOperationException("Click Connect before completing authorization.");
            // These were set in the same Begin call that set the token.
            key = _pendingKey!; secret = _pendingSecret!; version = _version;
        }
        finally { MutationGate.Release(); }
        var root = await ReadApiAsync(new SortedDictionary<string, string>
        { ["method"] = "auth.getSession", ["api_key"] = key, ["token"] = token }, secret, null, version, false, ct).ConfigureAwait(false);
        var session = root.GetProperty("session");
        var sessionKey = session.GetProperty("key").GetString();
        if (string.IsNullOrWhiteSpace(sessionKey) || string.IsNullOrWhiteSpace(session.GetProperty("name").GetString()))
            throw new InvalidDataException("Last.fm did not return a complete session.");
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The stored key and secret must still match the ones this token was requested with,
            // or the new session would be stored beside different credentials.
            if (version != _version || _credentials.GetCredential(KeyResource) != key ||
                _credentials.GetCredential(SecretResource) != secret)
                throw new OperationCanceledException("Authorization was replaced.");
            await Task.Run(() => StoreChecked(SessionResource, sessionKey), ct).ConfigureAwait(false);
            _pendingToken = null;
            // Storing the session changes the fingerprint, so this refresh also bumps _version and
            // clears any old block or back-off.
            await RefreshLockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // This runs even after a failure, so the state describes whatever was actually stored.
            try { await RefreshLockedAsync(CancellationToken.None).ConfigureAwait(false); }
            finally { MutationGate.Release(); Notify(); }
        }
        // The explicit run ignores the enabled flag, block and back-off; its result is not
        // returned, and a failure shows up only as VerificationError.
        await VerifyCoreAsync(true, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Caller must not hold MutationGate. Signs and posts the call, applies a 30-second timeout,
    /// and returns a cloned root element or throws LastFmReadException for a Last.fm error.
    /// </summary>
    private async Task<JsonElement> ReadApiAsync(SortedDictionary<string, string> parameters, string secret,
        string? fingerprint, long version, bool requireEnabled, CancellationToken ct)
    {
        // Never hold MutationGate during transport or the explicit timeout.
        using var scope = _connectivity is null ? null : new ConnectivityOperationScope(_connectivity, ct);
        // When offline, this fails before the signature is built or a rate-limit slot is used.
        scope?.ThrowIfUnavailable();
        // The timeout runs on _clock, so a substituted TimeProvider controls when it fires.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30), _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(scope?.Token ?? ct, timeout.Token);
        // The signature is computed before format is added, so format is not part of the signed
        // set.
        parameters["api_sig"] = LastFmScrobblingService.ComputeApiSig(parameters, secret);
        parameters["format"] = "json";
        var json = await _limiter.ExecuteAsync("LastFm", async () =>
        {
            // Checked again because waiting for the rate limiter can take long enough for
            // connectivity to drop.
            scope?.ThrowIfUnavailable();
            using var client = _http.CreateClient("LastFmScrobbling");
            using var request = new HttpRequestMessage(HttpMethod.Post, "")
            { Content = new FormUrlEncodedContent(parameters) };
            // The gate is held only while checking and starting the send; the response is awaited
            // after release.
            await MutationGate.WaitAsync(linked.Token).ConfigureAwait(false);
            Task<HttpResponseMessage> send;
            try
            {
                // A refresh here catches credential changes made outside this service, since a
                // changed fingerprint also bumps _version.
                await RefreshLockedAsync(linked.Token).ConfigureAwait(false);
                if (version != _version || (fingerprint is not null &&
                    ReadCredentials()?.Fingerprint != fingerprint) ||
                    (requireEnabled && !State.Enabled)) throw new OperationCanceledException("Last.fm connection changed.");
                send = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
            }
            finally { MutationGate.Release(); }
            using var response = await send.ConfigureAwait(false);
            // Bodies larger than 1 MiB make this call fail instead of being buffered.
            await response.Content.LoadIntoBufferAsync(1_048_576, linked.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            // The error field is read before the status code, so a Last.fm error body with a
            // failing status surfaces as its numeric code.
            if (doc.RootElement.TryGetProperty("error", out var error) && error.TryGetInt32(out var code))
                throw new LastFmReadException(code);
            response.EnsureSuccessStatusCode();
            // Clone lets the element outlive the JsonDocument being disposed.
            return doc.RootElement.Clone();
        }, linked.Token).ConfigureAwait(false);
        return json;
    }
    private sealed class LastFmReadException(int code) : Exception { public int Code { get; } = code; }
    /// <summary>
    /// Counts pending plays owned by the current account, owned by other accounts, fully
    /// unassigned, and tagged only with a session fingerprint.
    /// </summary>
    public async Task<LastFmOwnershipSummary> GetOwnershipSummaryAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct).ConfigureAwait(false); var state = State;
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var groups = await db.PendingScrobbles.Where(p => p.OwnerAccountKey != null)
            .GroupBy(p => p.OwnerAccountKey!).Select(g => new { Account = g.Key, Count = g.Count() }).ToListAsync(ct).ConfigureAwait(false);
        // With no bound account nothing matches here, so every owned play counts as other.
        var selected = groups.Where(g => g.Account == state.AccountKey).Sum(g => g.Count);
        var other = groups.Where(g => g.Account != state.AccountKey).Sum(g => g.Count);
        var unassigned = await db.PendingScrobbles.CountAsync(p => p.OwnerAccountKey == null && p.OwnerSessionFingerprint == null, ct).ConfigureAwait(false);
        var staleUnknown = await db.PendingScrobbles.CountAsync(p => p.OwnerAccountKey == null && p.OwnerSessionFingerprint != null, ct).ConfigureAwait(false);
        return new LastFmOwnershipSummary(state.AccountKey, state.Username, selected, other, unassigned, staleUnknown);
    }
    /// <summary>
    /// Snapshot without the gate; the ids are meant to be passed to ResolveUnassignedAsync, which
    /// rechecks each row.
    /// </summary>
    public async Task<int[]> CaptureUnassignedAsync(CancellationToken ct = default)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.PendingScrobbles.Where(p => p.OwnerAccountKey == null && p.OwnerSessionFingerprint == null).Select(p => p.Id).ToArrayAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Claims or deletes the captured plays for the current account in one transaction, touching
    /// only rows that are still unassigned.
    /// </summary>
    public async Task<int> ResolveUnassignedAsync(IReadOnlyCollection<int> ids, string expectedAccountKey, bool discard, CancellationToken ct = default)
    {
        // An empty list returns at once, without locking or notifying.
        if (ids.Count == 0) return 0;
        await MutationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state = State;
            // The account must not have changed since the caller decided.
            if (state.AccountKey != expectedAccountKey)
                throw new InvalidOperationException("Last.fm account changed before resolution.");
            await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
            await using var transaction = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);
            // Batches keep each Contains list to at most 500 ids; 1200 ids run as 500, 500 and
            // 200, committed once at the end.
            foreach (var batch in ids.Chunk(500))
            {
                var rows = await db.PendingScrobbles.Where(p => batch.Contains(p.Id) &&
                    p.OwnerAccountKey == null && p.OwnerSessionFingerprint == null).ToListAsync(ct).ConfigureAwait(false);
                if (discard) db.PendingScrobbles.RemoveRange(rows);
                else foreach (var row in rows) { row.OwnerAccountKey = state.AccountKey; row.OwnerSessionFingerprint = null; }
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            return ids.Count;
        }
        finally { MutationGate.Release(); Notify(); }
    }
}
