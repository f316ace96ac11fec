/*
 * Immutable pair of LoopId and FilePath, with record-struct value equality.
 */
namespace DORDEDOR.Engine
{
    public readonly record struct WindowState(string LoopId, string FilePath);
}
