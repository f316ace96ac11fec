namespace DORDEDOR.Services;

// The app names edits from LoopEditLibrary, which does not link here; this part knows one edit.
public static partial class UserStateSync
{
    private static partial string? EditName(string loopId) => loopId == "edit:e1" ? "Dusk, slowed" : null;
}
