// Stand-in for the PhrasePop cloud backend, which cannot be had here: an in-memory server with only
// the endpoints PhrasePopApi calls. Accounts, tokens and sync blobs live until the process ends.
// Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080 [--token-seconds 3600]
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var tokenSeconds = app.Configuration.GetValue("token-seconds", 3600);
var gate = new object();
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var accessTokens = new Dictionary<string, (Account Account, DateTimeOffset Expires)>();
var refreshTokens = new Dictionary<string, Account>();

static IResult Problem(int status, string title) => Results.Problem(title: title, statusCode: status);

object IssueTokens(Account account)
{
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    accessTokens[access] = (account, DateTimeOffset.UtcNow.AddSeconds(tokenSeconds));
    refreshTokens[refresh] = account;
    return new { accessToken = access, expiresInSeconds = tokenSeconds, refreshToken = refresh };
}

// The account of a valid Bearer token, else null.
Account? Authorize(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
    return accessTokens.TryGetValue(header["Bearer ".Length..], out var entry) && entry.Expires > DateTimeOffset.UtcNow
        ? entry.Account : null;
}

static object? SyncInfo(Account a) =>
    a.Blob is null ? null : new { updatedAt = a.UpdatedAt, size = a.Blob.LongLength, eTag = a.ETag };

app.MapPost("v1/auth/register", (Credentials body) =>
{
    var email = body.Email?.Trim() ?? "";
    if (email.Length == 0 || string.IsNullOrEmpty(body.Password)) return Problem(400, "E-Mail und Passwort sind nötig.");
    lock (gate)
    {
        if (accounts.ContainsKey(email)) return Problem(409, "Diese E-Mail ist schon registriert.");
        accounts[email] = new Account(Guid.NewGuid(), email, body.Password, DateTimeOffset.UtcNow);
    }
    return Results.NoContent();
});

app.MapPost("v1/auth/login", (Credentials body) =>
{
    lock (gate)
    {
        return accounts.TryGetValue(body.Email?.Trim() ?? "", out var account) && account.Password == body.Password
            ? Results.Ok(IssueTokens(account))
            : Problem(401, "E-Mail oder Passwort ist falsch.");
    }
});

app.MapPost("v1/auth/refresh", (RefreshRequest body) =>
{
    lock (gate)
    {
        // The refresh token rotates: the old one is spent.
        return body.RefreshToken is { } token && refreshTokens.Remove(token, out var account)
            ? Results.Ok(IssueTokens(account))
            : Problem(401, "Sitzung abgelaufen.");
    }
});

app.MapPost("v1/auth/logout", (RefreshRequest body) =>
{
    lock (gate) if (body.RefreshToken is { } token) refreshTokens.Remove(token);
    return Results.NoContent();
});

app.MapGet("v1/me", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Authorize(request) is not { } a) return Problem(401, "Nicht angemeldet.");
        return Results.Ok(new
        {
            id = a.Id, email = a.Email, accountType = "free", emailConfirmed = false, isPlatformAdmin = false,
            createdAt = a.CreatedAt, sync = SyncInfo(a)
        });
    }
});

app.MapGet("v1/sync/blob", (HttpRequest request, HttpResponse response) =>
{
    lock (gate)
    {
        if (Authorize(request) is not { } a) return Problem(401, "Nicht angemeldet.");
        if (a.Blob is null) return Problem(404, "Kein Sync-Stand.");
        if (request.Headers.IfNoneMatch.ToString() == a.ETag) return Results.StatusCode(304);
        response.Headers.ETag = a.ETag;
        return Results.Bytes(a.Blob, "application/octet-stream");
    }
});

app.MapPut("v1/sync/blob", async (HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    lock (gate)
    {
        if (Authorize(request) is not { } a) return Problem(401, "Nicht angemeldet.");
        var ifMatch = request.Headers.IfMatch.ToString();
        // Another device won when a blob exists for a first upload or the ETag has moved on.
        if (request.Headers.IfNoneMatch == "*" ? a.Blob is not null : ifMatch != a.ETag)
            return Problem(409, "Ein anderes Gerät hat inzwischen hochgeladen.");
        a.Blob = body.ToArray();
        a.ETag = $"\"{Guid.NewGuid():N}\"";
        a.UpdatedAt = DateTimeOffset.UtcNow;
        return Results.Ok(SyncInfo(a));
    }
});

app.MapDelete("v1/sync/blob", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Authorize(request) is not { } a) return Problem(401, "Nicht angemeldet.");
        if (a.Blob is null) return Problem(404, "Kein Sync-Stand.");
        a.Blob = null;
        a.ETag = null;
        return Results.NoContent();
    }
});

app.Run();

internal sealed record Credentials(string? Email, string? Password);

internal sealed record RefreshRequest(string? RefreshToken);

internal sealed class Account(Guid id, string email, string password, DateTimeOffset createdAt)
{
    public Guid Id { get; } = id;
    public string Email { get; } = email;
    public string Password { get; } = password;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public byte[]? Blob { get; set; }
    public string? ETag { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
