/*
 * Keeps one signed-in account session. The constructor restores a stored refresh token from
 * account.json, sign-in and registration build a new session through the API, and sign-out or a
 * rejected refresh discards it. Callers reach the API through WithAccessTokenAsync, which hands
 * out a cached access token or joins one shared refresh per session, and retries once on
 * Unauthorized. _gate guards _session, _epoch and each session's token fields, while _fileLock
 * ties every file write or delete to the session change that goes with it. Session identity checks
 * make work on a replaced session fail with Unauthorized.
 */
using System.Text.Json.Serialization;
using PhrasePop.Core.Storage;

namespace PhrasePop.Core.Cloud;

public sealed class AccountService
{
    /// <summary>Nur das Refresh-Token und die Metadaten werden persistiert (DPAPI). Der
    /// Access-Token ist kurzlebig und lebt ausschließlich im Speicher.</summary>
    private sealed class StoredAccount
    {
        [JsonPropertyName("email")] public string Email { get; set; } = "";
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; set; } = "";
        [JsonPropertyName("api")] public string Api { get; set; } = "";
    }

    /// <summary>
    /// Runtime state of one account: Stored is persisted, the rest lives only in memory. Sessions
    /// are compared by reference, so code holding an older instance can tell that a sign-out or new
    /// sign-in has replaced it.
    /// </summary>
    private sealed class Session
    {
        public readonly StoredAccount Stored;
        public string? AccessToken;
        /// <summary>
        /// Local deadline set by SetAccess, already shortened below the server's lifetime.
        /// </summary>
        public DateTimeOffset AccessExpires;
        /// <summary>
        /// The refresh in progress, shared by concurrent callers; RunRefreshAsync clears it when it
        /// finishes.
        /// </summary>
        public Task<string>? Refresh;

        public Session(StoredAccount stored) => Stored = stored;
    }

    private readonly string _path;
    private readonly PhrasePopApi _api;
    private Session? _session;
    /// <summary>
    /// Generation counter, raised on every sign-in, sign-out and forced logout; a sign-in compares
    /// it with the value it read at its start.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// Awaited before _gate is taken and never while _gate is held, so file waits never block the
    /// session lock.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly object _gate = new();

    /// <summary>
    /// True when the last save failed, leaving the account only in memory; reset by a successful
    /// save or a sign-out.
    /// </summary>
    public bool SessionNotPersisted { get; private set; }

    /// <summary>
    /// Raised outside both locks after a sign-in, a sign-out, or a refresh rejection that cleared
    /// the session.
    /// </summary>
    public event Action? Changed;

    public AccountService(string dataDirectory, PhrasePopApi? api = null)
    {
        _path = Path.Combine(dataDirectory, "account.json");
        _api = api ?? new PhrasePopApi();
        try
        {
            var stored = DpapiJson.Load<StoredAccount>(_path);
            // A stored account is restored only when it has a non-empty refresh token saved for
            // the same base URI as the current API; any load error leaves the service signed out.
            if (stored is { RefreshToken.Length: > 0 } && stored.Api == _api.BaseUri)
                _session = new Session(stored);
        }
        catch { _session = null; }
    }

    public bool IsSignedIn { get { lock (_gate) return _session is not null; } }
    public string? Email { get { lock (_gate) return _session?.Stored.Email; } }
    public Guid? UserId { get { lock (_gate) return _session?.Stored.UserId; } }
    public PhrasePopApi Api => _api;

    public async Task RegisterAsync(string email, string password, CancellationToken ct = default)
    {
        long epoch;
        // The epoch is captured before the network calls, so a sign-out or other sign-in during
        // registration aborts the automatic sign-in.
        lock (_gate) epoch = _epoch;
        await _api.RegisterAsync(email.Trim(), password, ct).ConfigureAwait(false);
        await SignInCoreAsync(email, password, epoch, ct).ConfigureAwait(false);
    }

    public Task<AccountInfo> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        long epoch;
        lock (_gate) epoch = _epoch;
        return SignInCoreAsync(email, password, epoch, ct);
    }

    private async Task<AccountInfo> SignInCoreAsync(string email, string password, long epoch, CancellationToken ct)
    {
        // The email is trimmed for login, but the stored address is the one the server returns.
        var tokens = await _api.LoginAsync(email.Trim(), password, ct).ConfigureAwait(false);
        var me = await _api.GetMeAsync(tokens.AccessToken, ct).ConfigureAwait(false);

        var neu = new Session(new StoredAccount
        {
            Email = me.Email,
            UserId = me.Id,
            RefreshToken = tokens.RefreshToken,
            Api = _api.BaseUri
        });
        // The new session gets its access token now but stays private until it has been persisted
        // and installed below.
        SetAccess(neu, tokens);

        // Persist-Lock separat (wie im Refresh-Pfad): Datei- und Netz-Wartezeiten dürfen
        // nicht am Session-Gate hängen.
        try { await _fileLock.WaitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // Der Server hat den frischen Refresh-Token evtl. schon ausgestellt, die Sitzung
            // geht aber nie an den Nutzer: Token best effort zurückgeben, sonst bleibt der
            // Serverzustand und der Client auseinander.
            LogoutQuietlyAsync(tokens.RefreshToken);
            throw;
        }
        try
        {
            bool abgebrochen;
            // Aborts when the epoch moved during login (another sign-in, a sign-out or a forced
            // logout) or the caller cancelled; the fresh refresh token is then revoked without
            // waiting for the server.
            lock (_gate) abgebrochen = _epoch != epoch || ct.IsCancellationRequested;
            if (abgebrochen)
            {
                LogoutQuietlyAsync(tokens.RefreshToken);
                // Cancellation wins and throws OperationCanceledException; otherwise the epoch
                // change is reported as Unauthorized.
                ct.ThrowIfCancellationRequested();
                throw new ApiException(ApiError.Unauthorized, "Anmeldung wurde abgebrochen", null);
            }
            // Wichtig: zuerst die Datei schreiben, dann erst die Sitzung freigeben. Sonst könnte
            // ein paralleler Logout glauben nichts zu löschen, während der Token danach noch
            // auf der Festplatte landet.
            await Task.Run(() => Persist(neu.Stored)).ConfigureAwait(false);
            lock (_gate)
            {
                _session = neu;
                // Raising the epoch here makes any earlier sign-in that is still pending give up
                // at its own check.
                _epoch++;
            }
        }
        finally { _fileLock.Release(); }

        Changed?.Invoke();
        return me;
    }

    public async Task SignOutAsync()
    {
        // Waiting for the file lock lets a sign-in that is between persisting and installing
        // finish first, so its file is deleted here rather than written afterwards.
        await _fileLock.WaitAsync().ConfigureAwait(false);
        string? refresh;
        try
        {
            lock (_gate)
            {
                refresh = _session?.Stored.RefreshToken;
                _session = null;
                _epoch++;
            }
            DeleteFile();
            SessionNotPersisted = false;
        }
        finally { _fileLock.Release(); }

        Changed?.Invoke();
        // The server logout runs after local state is gone and never fails this call; it is
        // limited to five seconds and its errors are ignored.
        if (!string.IsNullOrEmpty(refresh)) await LogoutQuietlyAsync(refresh).ConfigureAwait(false);
    }

    private async Task LogoutQuietlyAsync(string refreshToken)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _api.LogoutAsync(refreshToken, cts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>GET /me inkl. automatischem Token-Refresh bei 401.</summary>
    public Task<AccountInfo> GetMeAsync(CancellationToken ct = default) =>
        WithAccessTokenAsync(token => _api.GetMeAsync(token, ct), ct);

    /// <summary>Sorgt für ein gültiges Access-Token und führt den Aufruf aus. Wird der Aufruf mit
    /// 401 abgewiesen, wird einmal erzwungen erneuert und der Aufruf wiederholt.</summary>
    public async Task<T> WithAccessTokenAsync<T>(Func<string, Task<T>> call, CancellationToken ct = default, Guid? expectedUserId = null)
    {
        // The session is captured once, and every later step checks that it is still current, so a
        // result is never returned for an account that was switched in the meantime.
        Session session;
        lock (_gate)
        {
            session = _session ?? throw new ApiException(ApiError.Unauthorized, "Nicht angemeldet", null);
            // expectedUserId ties the call to an account the caller saw earlier; a different
            // signed-in user fails as Unauthorized.
            if (expectedUserId is { } expected && session.Stored.UserId != expected)
                throw new ApiException(ApiError.Unauthorized, "Sitzung wurde inzwischen gewechselt", null);
        }

        // WaitAsync lets this caller stop waiting while the shared refresh keeps running for the
        // others.
        var token = await AccessTokenAsync(session, null).WaitAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        try { return EnsureCurrent(session, await call(token).ConfigureAwait(false)); }
        catch (ApiException ex) when (ex.Error == ApiError.Unauthorized)
        {
            // Before a retry the session must still be current; the int argument only fills the
            // generic signature.
            EnsureCurrent<int>(session, 0);
            // Passing the rejected token forces a refresh even when it has not expired locally,
            // unless another caller has already stored a different token. Only one retry is made,
            // so a second Unauthorized propagates.
            token = await AccessTokenAsync(session, token).WaitAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            return EnsureCurrent(session, await call(token).ConfigureAwait(false));
        }
    }

    private T EnsureCurrent<T>(Session session, T result)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_session, session))
                throw new ApiException(ApiError.Unauthorized, "Sitzung wurde inzwischen gewechselt", null);
        }
        return result;
    }

    private Task<string> AccessTokenAsync(Session session, string? failedToken)
    {
        TaskCompletionSource<string> tcs;
        lock (_gate)
        {
            if (!ReferenceEquals(_session, session))
                throw new ApiException(ApiError.Unauthorized, "Sitzung wurde inzwischen gewechselt", null);

            // Frischen Token aus dem Speicher verwenden (es sei denn, garantiert derselbe ist als
            // ungültig gemeldet worden).
            if (session.AccessToken is { } a && a != failedToken && DateTimeOffset.UtcNow < session.AccessExpires)
                return Task.FromResult(a);

            // Concurrent callers join the running refresh instead of spending the same refresh
            // token twice.
            if (session.Refresh is { } running) return running;
            // RunContinuationsAsynchronously keeps awaiters from running inline when
            // RunRefreshAsync completes the task.
            tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published under the lock before the refresh starts, so a caller arriving now finds
            // and joins it.
            session.Refresh = tcs.Task;
        }

        // Eigener Hintergrund-Task, damit der Refresh nicht im Kontext des Aufrufers läuft.
        _ = Task.Run(() => RunRefreshAsync(session, tcs));
        return tcs.Task;
    }

    private async Task RunRefreshAsync(Session session, TaskCompletionSource<string> tcs)
    {
        var abgemeldet = false;
        try
        {
            TokenPair tokens;
            try { tokens = await _api.RefreshAsync(session.Stored.RefreshToken).ConfigureAwait(false); }
            catch (ApiException ex) when (ex.Error == ApiError.Unauthorized)
            {
                // Abmelden nur, wenn es noch dieselbe Sitzung ist.
                await _fileLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    lock (_gate)
                    {
                        // Only the refreshed session is cleared; a session that a sign-in or
                        // sign-out has already replaced stays untouched.
                        if (ReferenceEquals(_session, session))
                        {
                            _session = null;
                            _epoch++;
                            abgemeldet = true;
                        }
                    }
                    if (abgemeldet)
                    {
                        DeleteFile();
                        SessionNotPersisted = false;
                    }
                }
                finally { _fileLock.Release(); }
                // The Unauthorized error reaches every waiting caller through the catch below.
                throw;
            }

            // Der Refresh-Token wird gedreht: den neuen sofort persistieren. Schreibvorgänge prüfen
            // zusätzlich die Session-Identität — im Zweifel den Speicher in Ruhe lassen.
            await _fileLock.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_gate)
                {
                    // If the session was replaced while the request was on the network, the new
                    // tokens are dropped and nothing is written.
                    if (!ReferenceEquals(_session, session)) throw new ApiException(ApiError.Unauthorized, "Sitzung wurde inzwischen gewechselt", null);
                    session.Stored.RefreshToken = tokens.RefreshToken;
                }
                // Saving under the file lock means a concurrent sign-out deletes the file only
                // after this write, not before it.
                Persist(session.Stored);
                // Set under _gate because AccessTokenAsync reads AccessToken and AccessExpires
                // under the same lock.
                lock (_gate) SetAccess(session, tokens);
            }
            finally { _fileLock.Release(); }

            tcs.SetResult(tokens.AccessToken);
        }
        catch (Exception ex)
        {
            tcs.SetException(ex);
        }
        finally
        {
            lock (_gate)
            {
                // Clearing the finished task lets a later expiry or rejection start a new refresh,
                // so a failed attempt is not cached.
                if (ReferenceEquals(session.Refresh, tcs.Task))
                    session.Refresh = null;
            }
            if (abgemeldet) Changed?.Invoke();
        }
    }

    private static void SetAccess(Session session, TokenPair tokens)
    {
        session.AccessToken = tokens.AccessToken;
        // The local expiry is 60 seconds before the server's but at least 30 seconds from now: 900
        // gives 840, while 60 or 90 both give 30.
        session.AccessExpires = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, tokens.ExpiresInSeconds - 60));
    }

    private void Persist(StoredAccount stored)
    {
        try
        {
            DpapiJson.Save(_path, stored, true);
            SessionNotPersisted = false;
        }
        catch
        {
            // Any older file is removed on failure, so the next start does not load an outdated
            // account.
            SessionNotPersisted = true;
            DeleteFile();
        }
    }

    private void DeleteFile()
    {
        // Delete errors are ignored, so a file that cannot be removed stays in place.
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }
}
