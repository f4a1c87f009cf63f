/*
 * Pins the wire shape and string form of the identity request records, checks that credentials
 * expose their session identity, and exercises the startup latch's one-way opening and its
 * cancellation.
 */
using System.Text.Json;
using Mmorpg.Identity;

namespace Mmorpg.Launcher.Tests;

public sealed class IdentityTests
{
    private static readonly SessionCredentials Credentials = new(
        Guid.NewGuid(), Guid.NewGuid(), "fae", "access-secret", "refresh-secret", 100, 200);

    [Fact]
    public void RequestsSerializeInTheirWireShape()
    {
        Assert.Equal("{\"RefreshToken\":\"t\"}", JsonSerializer.Serialize(new RefreshRequest("t")));
        // Without the Restore argument the field is left out of the JSON entirely; passing true
        // adds it after RefreshToken.
        Assert.Equal("{\"RefreshToken\":\"t\",\"Restore\":true}", JsonSerializer.Serialize(new RefreshRequest("t", true)));
        Assert.Equal("{\"AccessToken\":\"a\"}", JsonSerializer.Serialize(new ValidateSessionRequest("a")));
    }

    [Fact]
    public void SecretsStayOutOfToString()
    {
        object[] records =
        [
            new LoginRequest("fae", "password-secret"), new RefreshRequest("refresh-secret"),
            new ChangePasswordRequest("password-secret", "new-secret"), Credentials, new ValidateSessionRequest("access-secret")
        ];
        // Every secret value in the array contains the word secret and no other value does, so one
        // substring check proves that no record's ToString shows a token or password.
        Assert.All(records, record => Assert.DoesNotContain("secret", record.ToString()));
    }

    [Fact]
    public void CredentialsCarryTheSessionIdentity()
    {
        Assert.Equal(new SessionIdentity(Credentials.SessionId, Credentials.AccountId, "fae", 100), Credentials.Identity);
    }

    [Fact]
    public async Task TheLatchOpensOnceAndHonoursCancellation()
    {
        var latch = new StartupDependencyLatch();
        using var cancel = new CancellationTokenSource();
        // Two waiters: one tied to a token that is cancelled before the latch opens, and one that
        // can only finish through Open.
        var cancelled = latch.WaitAsync(cancel.Token);
        var waiting = latch.WaitAsync();
        Assert.False(waiting.IsCompleted);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        // Open is called twice and must not throw; afterwards the queued waiter completes and a
        // new wait returns already completed.
        latch.Open();
        latch.Open();
        await waiting;
        Assert.True(latch.IsOpen);
        Assert.True(latch.WaitAsync().IsCompleted);
    }
}
