using SolraZo.Core;
using SolraZo.Stubs;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: the account, signing up, in and out, and the licence lease (AccountClient, against the
/// stubs/account-service stand-in on a free loopback port).</summary>
public class AccountClientTests
{
    const string Key = "test-anon-key";

    [Fact]
    public async Task SignUp_refuses_a_short_password_itself_then_signs_the_new_account_in_once()
    {
        using var service = new AccountService(Key);
        using var dir = new Shapes.TempDir();
        var client = new AccountClient(service.Url, Key, dir.Path);

        Assert.Equal(new AccountResult(false, "Use a password of at least 8 characters."), await client.SignUp("ana@studio.test", "short"));
        Assert.Equal(new AccountResult(true, "Account created. You are signed in."), await client.SignUp(" ana@studio.test ", "long enough"));
        Assert.Equal("ana@studio.test", client.Email);
        Assert.Equal(new AccountResult(false, "An account with this email already exists. Sign in instead."),
            await client.SignUp("ana@studio.test", "another one"));
        Assert.True((await client.ResetPassword("ana@studio.test")).Ok);
    }

    [Fact]
    public async Task A_session_outlives_its_client_is_held_sends_queued_free_exports_and_signs_out()
    {
        // Tokens good for a minute: the client renews two minutes before expiry, so every licence call
        // first goes through the refresh grant.
        using var service = new AccountService(Key, tokenSeconds: 60);
        using var dir = new Shapes.TempDir();
        var pending = Path.Combine(dir.Path, "cache", "pending-free.txt");
        var first = new AccountClient(service.Url, Key, dir.Path);
        await first.SignUp("ben@studio.test", "correct horse");
        await first.SignOut();
        await first.FreeExportSaved();
        Assert.Single(File.ReadAllLines(pending));

        Assert.Equal(new AccountResult(false, "That email and password don't match. Try again or reset your password."),
            await first.SignIn("ben@studio.test", "wrong horse"));
        Assert.Equal(new AccountResult(true, "Signed in."), await first.SignIn("ben@studio.test", "correct horse"));

        var again = new AccountClient(service.Url, Key, dir.Path);
        Assert.Equal("ben@studio.test", again.Email);
        Assert.Equal(LeaseOutcome.Held, (await again.RefreshLease(claim: true)).Outcome);
        await again.FreeExportSaved();
        Assert.False(File.Exists(pending));

        using var elsewhere = new Shapes.TempDir();
        var other = new AccountClient(service.Url, Key, elsewhere.Path);
        await other.SignIn("ben@studio.test", "correct horse");
        await again.SignOut();
        Assert.False(again.SignedIn);
        // That sign-out ended the other machine's session too; its own sign-out still forgets it.
        await other.SignOut();
        Assert.False(other.SignedIn || File.Exists(elsewhere.File("session.dat")));
        Assert.Equal(LeaseOutcome.SignedOut, (await new AccountClient(service.Url, Key, dir.Path).RefreshLease()).Outcome);
    }
}
