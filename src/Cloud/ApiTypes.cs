/*
 * Wire shapes of the account API as immutable records, mapped to the server's camelCase JSON names
 * through JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace PhrasePop.Core.Cloud;

/// <summary>
/// ExpiresInSeconds is a lifetime counted from receipt, which AccountService converts into a local
/// deadline.
/// </summary>
public sealed record TokenPair(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds,
    [property: JsonPropertyName("refreshToken")] string RefreshToken);

public sealed record SyncInfo(
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("eTag")] string ETag);

/// <summary>
/// Has no JSON mapping; Data may be null while the ETag is still carried.
/// </summary>
public sealed record SyncBlob(byte[]? Data, string ETag);

/// <summary>
/// Sync is nullable, so an account can come back without any sync information.
/// </summary>
public sealed record AccountInfo(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("accountType")] string AccountType,
    [property: JsonPropertyName("emailConfirmed")] bool EmailConfirmed,
    [property: JsonPropertyName("isPlatformAdmin")] bool IsPlatformAdmin,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("sync")] SyncInfo? Sync);
