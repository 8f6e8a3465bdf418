/*
 * Tests PhrasePopApi through a fake message handler that answers and records each request. Error
 * statuses and network failures become an ApiException carrying an ApiError and the problem title.
 * GET sync blob turns 304 and 404 into SyncFetch outcomes. PUT sync blob picks its precondition
 * header by whether an ETag is known.
 */
using System.Net;
using System.Net.Http.Json;
using PhrasePop.Core.Cloud;

namespace PhrasePop.Core.Tests;

/// <summary>Answers PhrasePopApi's requests in memory through its handler seam and records them.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // The answer runs synchronously; an answer that throws makes SendAsync throw, which is how
        // the offline case is simulated.
        return Task.FromResult(answer(request));
    }
}

public class PhrasePopApiTests
{
    private static PhrasePopApi Api(FakeHandler handler) => new(new Uri("http://backend.test/"), handler);

    [Fact]
    public async Task ErrorStatusesMapToApiErrorsWithTheProblemTitle()
    {
        // 403 and 502 are both expected to map to Server, next to the statuses that have their own
        // ApiError.
        var cases = new Dictionary<HttpStatusCode, ApiError>
        {
            [HttpStatusCode.Unauthorized] = ApiError.Unauthorized,
            [HttpStatusCode.Conflict] = ApiError.Conflict,
            [HttpStatusCode.BadRequest] = ApiError.Invalid,
            [HttpStatusCode.TooManyRequests] = ApiError.RateLimited,
            [HttpStatusCode.PreconditionFailed] = ApiError.PreconditionFailed,
            [HttpStatusCode.Forbidden] = ApiError.Server,
            [HttpStatusCode.BadGateway] = ApiError.Server,
        };
        foreach (var (status, error) in cases)
        {
            // Each response carries a problem title such as t401, which must reappear as
            // ServerMessage.
            var api = Api(new FakeHandler(_ => new HttpResponseMessage(status) { Content = JsonContent.Create(new { title = $"t{(int)status}" }) }));
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("a@b.c", "pw"));
            Assert.Equal(error, ex.Error);
            Assert.Equal($"t{(int)status}", ex.ServerMessage);
        }
        var unreachable = Api(new FakeHandler(_ => throw new HttpRequestException("offline")));
        Assert.Equal(ApiError.Network, (await Assert.ThrowsAsync<ApiException>(() => unreachable.GetMeAsync("t"))).Error);
    }

    [Fact]
    public async Task GetSyncBlobTreats304And404AsOutcomesAndRequiresAnETag()
    {
        // The lambda reads status at call time, so changing it sets the answer for the next
        // request.
        var status = HttpStatusCode.NotModified;
        var handler = new FakeHandler(_ => new HttpResponseMessage(status) { Content = new ByteArrayContent([1, 2]) });
        var api = Api(handler);

        // A 304 gives NotModified with no data, and the known ETag goes out as If-None-Match.
        Assert.Equal((SyncFetch.NotModified, null), await api.GetSyncBlobAsync("t", "\"e1\""));
        Assert.Equal("\"e1\"", handler.Requests[0].Headers.GetValues("If-None-Match").Single());
        status = HttpStatusCode.NotFound;
        // A 404 gives NotFound, and with no ETag no If-None-Match header is sent.
        Assert.Equal((SyncFetch.NotFound, null), await api.GetSyncBlobAsync("t", null));
        Assert.False(handler.Requests[1].Headers.Contains("If-None-Match"));
        status = HttpStatusCode.OK;
        // A 200 whose response has no ETag header is expected to fail as Server.
        Assert.Equal(ApiError.Server, (await Assert.ThrowsAsync<ApiException>(() => api.GetSyncBlobAsync("t", null))).Error);
    }

    [Fact]
    public async Task PutSyncBlobSendsIfNoneMatchForAFirstUploadAndIfMatchAfterwards()
    {
        var handler = new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new SyncInfo(DateTimeOffset.UnixEpoch, 3, "\"e2\""))
        });
        var api = Api(handler);

        // Without an ETag the upload counts as a first one and must send If-None-Match: *; with an
        // ETag it must send If-Match. Both calls return the ETag from the SyncInfo body.
        Assert.Equal("\"e2\"", await api.PutSyncBlobAsync("t", [1, 2, 3], null));
        Assert.Equal("\"e2\"", await api.PutSyncBlobAsync("t", [1, 2, 3], "\"e1\""));

        Assert.Equal("*", handler.Requests[0].Headers.GetValues("If-None-Match").Single());
        Assert.False(handler.Requests[0].Headers.Contains("If-Match"));
        Assert.Equal("\"e1\"", handler.Requests[1].Headers.GetValues("If-Match").Single());
        Assert.False(handler.Requests[1].Headers.Contains("If-None-Match"));
        // The access token goes out as a Bearer authorization header.
        Assert.Equal("Bearer t", handler.Requests[1].Headers.Authorization!.ToString());
    }
}
