/*
 * Calls CloudFunctions against the StandIn backend while AuthManager.Shared is signed in through
 * the fixture. An edit is saved, listed with the same recipe and a positive creation time, then
 * deleted. After SignOut the same feedback call goes without a token and is refused with status
 * 401 and the server's message.
 */
using DORDEDOR.Auth;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

[Collection("StandIn")]
public class CloudFunctionsTests
{
    [Fact]
    public async Task An_edit_saved_is_listed_with_its_recipe_and_gone_once_deleted()
    {
        await StandInFixture.SignInSharedAsync();
        var id = await CloudFunctions.SaveLoopEditAsync("standin-free-drift", 0.5, "ember", 0.8, "Slow Ember");

        // The shared account may already hold other edits, so the saved one is picked out by the
        // id the save returned.
        var saved = Assert.Single(await CloudFunctions.ListLoopEditsAsync(), e => e.Id == id);
        Assert.Equal(("standin-free-drift", 0.5, "Slow Ember", "ember", 0.8), (saved.SourceLoopId, saved.Speed, saved.Name, saved.LookId, saved.Strength));
        Assert.True(saved.CreatedAtMillis > 0);

        await CloudFunctions.DeleteLoopEditAsync(id);
        Assert.DoesNotContain(await CloudFunctions.ListLoopEditsAsync(), e => e.Id == id);
    }

    [Fact]
    public async Task Signed_out_a_call_goes_without_a_token_and_is_answered_401()
    {
        // Signed in, the same feedback is accepted.
        await StandInFixture.SignInSharedAsync();
        await CloudFunctions.SendFeedbackAsync("The stand-in works.");

        AuthManager.Shared.SignOut();
        var error = await Assert.ThrowsAsync<CloudFunctionsHttpException>(() => CloudFunctions.SendFeedbackAsync("The stand-in works."));
        Assert.Equal((401, "A valid ID token is required."), (error.StatusCode, error.ServerMessage));
    }
}
