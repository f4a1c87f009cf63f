/*
 * Immutable records for login, token refresh, password change, revoked-session counts and account
 * identity; each request record overrides ToString with fixed text, so its text form leaves out
 * passwords and tokens.
 */
using System;
using System.Text.Json.Serialization;

namespace Mmorpg.Identity;

public sealed record LoginRequest(string UserName, string Password)
{
    public override string ToString() => "LoginRequest { credentials redacted }";
}

public sealed record RefreshRequest(
    string RefreshToken,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Restore = null)
{
    public override string ToString() => "RefreshRequest { token redacted }";
}

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword)
{
    public override string ToString() => "ChangePasswordRequest { passwords redacted }";
}

public sealed record SessionsRevoked(int Revoked);

public sealed record AccountIdentity(Guid AccountId, string UserName);
