using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class UnfreezeReplayResolverTests
{
    [Theory]
    // An active playlist decides alone, even with nothing current.
    [InlineData(true, "edit:abc", "e1", "neon", "edit:abc", "abc", ReplaySource.Playlist)]
    [InlineData(true, null, "e1", "neon", null, null, ReplaySource.None)]
    // Without a playlist the displayed edit wins over the saved assignment.
    [InlineData(false, "rain", "edit:e1", "neon", "edit:e1", "e1", ReplaySource.Edit)]
    [InlineData(false, null, "", "edit:e2", "edit:e2", "e2", ReplaySource.Assignment)]
    [InlineData(false, null, null, "", null, null, ReplaySource.None)]
    // The prefix is case-sensitive.
    [InlineData(false, null, null, "EDIT:e3", "EDIT:e3", null, ReplaySource.Assignment)]
    public void Playlist_then_edit_then_assignment_and_edit_ids_are_split(
        bool playlistActive, string? item, string? edit, string? assignment,
        string? expectedId, string? expectedEdit, ReplaySource expectedSource)
        => Assert.Equal(new ReplayChoice(expectedId, expectedEdit, expectedSource),
            UnfreezeReplayResolver.Resolve(playlistActive, item, edit, assignment));
}
