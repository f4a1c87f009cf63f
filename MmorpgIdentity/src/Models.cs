using System.Text.Json.Serialization;

namespace Mmorpg.Identity;

public sealed record SessionCredentials(
    Guid SessionId,
    Guid AccountId,
    string UserName,
    string AccessToken,
    string RefreshToken,
    long AccessExpires,
    long RefreshExpires)
{
    // Token material must never be printed into logs or dumps — the
    // compiler-generated ToString would include both bearer tokens.
    public override string ToString() => "SessionCredentials { tokens redacted }";

    /// <summary>
    /// Expiry comes from the access token, not the refresh token, and each read builds a new
    /// record.
    /// </summary>
    public SessionIdentity Identity => new(SessionId, AccountId, UserName, AccessExpires);
}

public sealed record SessionIdentity(Guid SessionId, Guid AccountId, string UserName, long Expires);

public sealed record SessionIdentityWithRoles(
    Guid SessionId,
    Guid AccountId,
    string UserName,
    long Expires,
    IReadOnlyList<string> Roles);

/// <summary>
/// The explicit JSON name keeps the wire field as "AccessToken" even under a camelCase or other
/// naming policy.
/// </summary>
public sealed record ValidateSessionRequest(
    [property: JsonInclude, JsonPropertyName("AccessToken")] string AccessToken)
{
    // The request itself carries the bearer token.
    public override string ToString() => "ValidateSessionRequest { token redacted }";
}
