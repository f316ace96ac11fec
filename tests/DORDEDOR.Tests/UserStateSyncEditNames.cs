namespace DORDEDOR.Services;

// The app names edits from LoopEditLibrary, which does not link here; this part knows no edit.
public static partial class UserStateSync
{
    private static partial string? EditName(string loopId) => null;
}
