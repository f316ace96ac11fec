namespace DORDEDOR.Views;

/// <summary>The words on a preview card.</summary>
public static class DockPreviewText
{
    /// <summary>The card's title: the name stacked and upper-cased as the hero shows it.</summary>
    public static string Title(string name) => HeroTitleFormatter.Stack(name);

    /// <summary>The on-desktop badge for the displays showing the loop; null when it shows on none.</summary>
    public static string? OnDesktop(IReadOnlyList<string> displayNames) =>
        displayNames.Count == 0 ? null : "ON " + string.Join(" · ", displayNames).ToUpperInvariant();
}
