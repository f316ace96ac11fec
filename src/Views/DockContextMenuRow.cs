/*
 * Holds one menu list row: the selection it picks, its label, and whether it is a collection.
 */
namespace DORDEDOR.Views;

public sealed record DockContextMenuRow(
    DockShelfSelection Selection,
    string Label,
    bool IsCollection);
