/*
 * Wraps the backend's HTTP endpoints for account authentication and for one encrypted sync blob
 * per account. Every request goes through SendRawAsync, which builds it with an optional JSON
 * body, a bearer token and per-call header changes. SendAsync then adds ThrowIfErrorAsync, which
 * turns a non-success status into ApiException according to the status code. Typed calls parse
 * JSON through ReadAsync. The blob methods read raw bytes and ETags so that conflicting uploads
 * from different devices can be detected. All calls share the one HttpClient configured in the
 * constructor.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace PhrasePop.Core.Cloud;

/// <summary>
/// Client for the PhrasePop backend. The HTTP message handler can be injected, so the network
/// behaviour can be tested without a server.
/// </summary>
public sealed class PhrasePopApi
{
    /// <summary>
    /// Owned by this instance and configured only in the constructor. BaseUri relies on BaseAddress
    /// having been set there when it uses the null-forgiving operator.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Default base URI: the PHRASEPOP_API environment variable, else the hosted backend.
    /// Always slash-terminated so relative paths resolve against the configured
    /// base (including ones carrying a prefix).</summary>
    public static Uri DefaultBaseUri { get; } = new(
        Environment.GetEnvironmentVariable("PHRASEPOP_API") is { Length: > 0 } env
            ? env.TrimEnd('/') + "/"
            : "https://api.cloudsync.example/");

    /// <summary>The configured base URI, for diagnostics.</summary>
    public string BaseUri => _http.BaseAddress!.ToString();

    /// <summary>
    /// A supplied handler lets tests replace the transport. A supplied baseUri is used as given:
    /// unlike DefaultBaseUri it is not slash-terminated, so by URI resolution a prefix path without
    /// a trailing slash would be replaced, not extended, by the relative request paths.
    /// </summary>
    public PhrasePopApi(Uri? baseUri = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = baseUri ?? DefaultBaseUri;
        // A request that runs past 20 seconds is cancelled by HttpClient. Because the caller's
        // token is not cancelled in that case, SendRawAsync reports it as ApiError.Network.
        _http.Timeout = TimeSpan.FromSeconds(20);
        // SendAsync buffers the whole body by default, so a response larger than 16,777,216 bytes
        // fails with HttpRequestException and surfaces as ApiError.Network.
        _http.MaxResponseContentBufferSize = 16 * 1024 * 1024;
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"PhrasePop/{version}");
    }

    /// <summary>POST /v1/auth/register</summary>
    public async Task RegisterAsync(string email, string password, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Post, "v1/auth/register", new { email, password }, null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>POST /v1/auth/login. A rejection surfaces as ApiException classified by the
    /// response status.</summary>
    public async Task<TokenPair> LoginAsync(string email, string password, CancellationToken ct = default)
        => await ReadAsync<TokenPair>(await SendAsync(HttpMethod.Post, "v1/auth/login", new { email, password }, null, ct), ct);

    /// <summary>POST /v1/auth/refresh</summary>
    public async Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default)
        => await ReadAsync<TokenPair>(await SendAsync(HttpMethod.Post, "v1/auth/refresh", new { refreshToken }, null, ct), ct);

    /// <summary>POST /v1/auth/logout</summary>
    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Post, "v1/auth/logout", new { refreshToken }, null, ct).ConfigureAwait(false)).Dispose();

    /// <summary>GET /v1/me</summary>
    public async Task<AccountInfo> GetMeAsync(string accessToken, CancellationToken ct = default)
        => await ReadAsync<AccountInfo>(await SendAsync(HttpMethod.Get, "v1/me", null, accessToken, ct), ct);

    /// <summary>GET /v1/sync/blob with If-None-Match. Parsing the encrypted blob is the caller's job.</summary>
    public async Task<(SyncFetch Status, SyncBlob? Blob)> GetSyncBlobAsync(string accessToken, string? ifNoneMatch, CancellationToken ct = default)
    {
        // Uses SendRawAsync rather than SendAsync because 304 and 404 are not success codes.
        // Through SendAsync they would be thrown as ApiError.Server before they could be mapped to
        // SyncFetch values.
        using var response = await SendRawAsync(HttpMethod.Get, "v1/sync/blob", null, accessToken, ct,
            configure: request =>
            {
                // Without a tag the request is unconditional, so the server returns the current
                // blob.
                if (!string.IsNullOrEmpty(ifNoneMatch))
                {
                    request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
                }
            }).ConfigureAwait(false);

        // The copy identified by ifNoneMatch is still current, so no body is read.
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return (SyncFetch.NotModified, null);
        }
        // A 404 means the account has no blob yet and is returned as a status, not an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return (SyncFetch.NotFound, null);
        }
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);

        // The ETag is required because it becomes the ifMatch for the next PutSyncBlobAsync. Tag
        // keeps the quotes, so the value can be sent back unchanged.
        var etag = response.Headers.ETag?.Tag ?? throw new ApiException(ApiError.Server, "Antwort ohne ETag", null);
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return (SyncFetch.Ok, new SyncBlob(data, etag));
    }

    /// <summary>PUT /v1/sync/blob: If-Match on updates (a missing ifMatch means If-None-Match: * for
    /// the very first upload) and X-Client-Version when the version is known.</summary>
    public async Task<string> PutSyncBlobAsync(string accessToken, byte[] data, string? ifMatch, CancellationToken ct = default)
    {
        using var response = await SendRawAsync(HttpMethod.Put, "v1/sync/blob", null, accessToken, ct,
            configure: request =>
            {
                request.Content = new ByteArrayContent(data);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // Null means the caller has never seen a server copy. If-None-Match: * asks the
                // server to accept the write only if no blob exists yet, and a 412 refusal maps to
                // ApiError.PreconditionFailed.
                if (ifMatch is null)
                {
                    request.Headers.TryAddWithoutValidation("If-None-Match", "*");
                }
                else
                {
                    // If-Match makes the server reject the write with 409 when another device
                    // uploaded since this ETag was read; that maps to ApiError.Conflict.
                    request.Headers.TryAddWithoutValidation("If-Match", ifMatch);
                }
                // Read on each upload. Unlike the User-Agent there is no 0.0.0 fallback, so the
                // header is left out when no version is known.
                var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3);
                if (version is not null)
                {
                    request.Headers.TryAddWithoutValidation("X-Client-Version", version);
                }
            }).ConfigureAwait(false);

        // Errors are mapped, and the response disposed, before any body parsing.
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);
        try
        {
            var info = await response.Content.ReadFromJsonAsync<SyncInfo>(ct).ConfigureAwait(false);
            // The caller must pass this new ETag as ifMatch on its next upload.
            return info?.ETag ?? throw new ApiException(ApiError.Server, "Antwort ohne ETag", null);
        }
        catch (JsonException e)
        {
            throw new ApiException(ApiError.Server, "Unerwartete Antwort", e);
        }
    }

    /// <summary>DELETE /v1/sync/blob</summary>
    public async Task DeleteSyncBlobAsync(string accessToken, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Delete, "v1/sync/blob", null, accessToken, ct).ConfigureAwait(false)).Dispose();

    /// <summary>Sends a request, returning the response when its status indicates success and
    /// throwing ApiException otherwise.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? jsonBody, string? accessToken, CancellationToken ct = default, Action<HttpRequestMessage>? configure = null)
    {
        // On success the caller owns the response and must dispose it. On failure
        // ThrowIfErrorAsync has already disposed it.
        var response = await SendRawAsync(method, path, jsonBody, accessToken, ct, configure).ConfigureAwait(false);
        await ThrowIfErrorAsync(response, ct).ConfigureAwait(false);
        return response;
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? jsonBody, string? accessToken, CancellationToken ct, Action<HttpRequestMessage>? configure)
    {
        // The request and its content are disposed once sending finishes. The returned response is
        // a separate object.
        using var request = new HttpRequestMessage(method, path);
        if (jsonBody is not null)
        {
            request.Content = JsonContent.Create(jsonBody);
        }
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        // Runs last so per-call content and headers, such as the blob upload body, can add to or
        // replace what was set above.
        configure?.Invoke(request);
        try
        {
            return await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Only transport failures and timeouts become ApiError.Network. When the caller's own
            // token is cancelled, the filter is false and the cancellation exception propagates
            // unchanged.
            throw new ApiException(ApiError.Network, null, e);
        }
    }

    private static async Task ThrowIfErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // IsSuccessStatusCode covers only 200 to 299, so 304 and unfollowed redirects count as
        // errors here.
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        // The body must be read before the response is disposed. A problem-details title, if
        // present, becomes the exception message.
        var title = await ReadProblemTitleAsync(response, ct).ConfigureAwait(false);
        // Any status not listed, including 403, 404 and every 5xx, maps to ApiError.Server.
        var error = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => ApiError.Unauthorized,
            HttpStatusCode.Conflict => ApiError.Conflict,
            HttpStatusCode.BadRequest => ApiError.Invalid,
            HttpStatusCode.TooManyRequests => ApiError.RateLimited,
            HttpStatusCode.PreconditionFailed => ApiError.PreconditionFailed,
            _ => ApiError.Server,
        };
        // Disposed here because on the error path the caller never receives the response.
        response.Dispose();
        throw new ApiException(error, title, null);
    }

    /// <summary>
    /// Takes ownership of the response and disposes it after reading, whether parsing succeeds or
    /// throws.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            try
            {
                // A literal JSON null deserializes to null and is treated as an empty answer.
                return (await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false))
                    ?? throw new ApiException(ApiError.Server, "Leere Antwort", null);
            }
            catch (JsonException e)
            {
                throw new ApiException(ApiError.Server, "Unerwartete Antwort", e);
            }
        }
    }

    /// <summary>
    /// Any failure, such as an empty or non-JSON body or a title that is not a string, yields null.
    /// The status code alone then decides the error.
    /// </summary>
    private static async Task<string?> ReadProblemTitleAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            return document.RootElement.TryGetProperty("title", out var title) ? title.GetString() : null;
        }
        catch
        {
            return null;
        }
    }
}
