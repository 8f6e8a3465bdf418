/*
 * Tests AccountService against an in-memory backend. A session stored in a temp folder survives a
 * restart by refreshing, and sign-out deletes account.json and calls logout. A 401 triggers
 * exactly one refresh and retry, and a rejected refresh signs the user out. Each test builds its
 * services over one folder and one backend, so stored state and the backend's token rotation are
 * shared between them.
 */
using System.Net;
using System.Net.Http.Json;
using PhrasePop.Core.Cloud;

namespace PhrasePop.Core.Tests;

public class AccountServiceTests
{
    /// <summary>A backend that issues numbered tokens, rotates refresh tokens and accepts only the newest access token.</summary>
    private sealed class Backend
    {
        /// <summary>
        /// Counts issued token pairs, so each login or refresh hands out new tokens: a1/r1, then
        /// a2/r2, and so on.
        /// </summary>
        private int _issued;
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; private set; }
        public bool RejectRefresh { get; set; }
        public List<string> Calls { get; } = [];
        public FakeHandler Handler { get; }

        public Backend() => Handler = new FakeHandler(Answer);

        private HttpResponseMessage Answer(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Add(path);
            // The body is read synchronously so the refresh case can look for the current refresh
            // token in quotes; a request with no content gives an empty body.
            var body = request.Content?.ReadAsStringAsync().Result ?? "";
            // Login always succeeds. Refresh succeeds only with the newest refresh token, which
            // makes older ones unusable, and /v1/me only with the newest access token. Logout
            // gives 204, and any request not matched here falls through to 401.
            return path switch
            {
                "/v1/auth/login" => Tokens(),
                "/v1/auth/refresh" when !RejectRefresh && body.Contains($"\"{RefreshToken}\"") => Tokens(),
                "/v1/me" when request.Headers.Authorization?.Parameter == AccessToken => new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new AccountInfo(Guid.Parse("11111111-2222-3333-4444-555555555555"),
                        "user@example.test", "free", false, false, DateTimeOffset.UnixEpoch, null))
                },
                "/v1/auth/logout" => new HttpResponseMessage(HttpStatusCode.NoContent),
                _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            };
        }

        private HttpResponseMessage Tokens()
        {
            _issued++;
            AccessToken = $"a{_issued}";
            RefreshToken = $"r{_issued}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new TokenPair(AccessToken, 3600, RefreshToken)) };
        }

        /// <summary>
        /// Each call builds a new client over the shared handler; a different base URI lets a test
        /// check that a stored session is tied to its backend.
        /// </summary>
        public PhrasePopApi Api(string baseUri = "http://backend.test/") => new(new Uri(baseUri), Handler);
    }

    [Fact]
    public async Task SessionSurvivesARestartThroughARefreshAndSignOutEndsIt()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var backend = new Backend();
        var account = new AccountService(dir, backend.Api());

        // The padded, mixed-case email is expected to come back trimmed and lower-cased.
        await account.SignInAsync(" User@Example.test ", "pw");
        Assert.True(account.IsSignedIn);
        Assert.Equal("user@example.test", account.Email);

        // A second service over the same folder stands for a restart: it must be signed in from
        // stored state, and its /v1/me call is expected to come right after a refresh call.
        var restarted = new AccountService(dir, backend.Api());
        Assert.True(restarted.IsSignedIn);
        Assert.Equal("user@example.test", (await restarted.GetMeAsync()).Email);
        Assert.Equal("/v1/auth/refresh", backend.Calls[^2]);

        await restarted.SignOutAsync();
        Assert.False(restarted.IsSignedIn);
        // Sign-out is expected to delete account.json and to end with a logout call.
        Assert.False(File.Exists(Path.Combine(dir, "account.json")));
        Assert.Equal("/v1/auth/logout", backend.Calls[^1]);
    }

    [Fact]
    public async Task UnauthorizedCallsRefreshOnceAndARejectedRefreshSignsOut()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var backend = new Backend();
        var account = new AccountService(dir, backend.Api());
        await account.SignInAsync("user@example.test", "pw");

        // Same folder but another base URI: the stored session must not count as signed in.
        Assert.False(new AccountService(dir, backend.Api("http://other.test/")).IsSignedIn);

        // Replacing the backend's token revokes the one the service holds, so /v1/me answers 401;
        // the expected calls show a single refresh and then a retry.
        backend.AccessToken = "revoked";
        await account.GetMeAsync();
        Assert.Equal(["/v1/me", "/v1/auth/refresh", "/v1/me"], backend.Calls[^3..]);

        // With refresh also refused, the 401 must surface as Unauthorized, and both the local
        // session and its file must be gone.
        backend.AccessToken = "revoked";
        backend.RejectRefresh = true;
        var ex = await Assert.ThrowsAsync<ApiException>(() => account.GetMeAsync());
        Assert.Equal(ApiError.Unauthorized, ex.Error);
        Assert.False(account.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(dir, "account.json")));
    }
}
