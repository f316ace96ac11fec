/*
 * Shows a borderless, always-on-top popup with a search box, two scrollable lists of shelf rows
 * (library and collections) and a settings entry, and reports the user's choices through events
 * instead of acting on them. Callers pass the current selection and the collection rows to Open or
 * RefreshRows, which rebuild every row and mark the one DockContextMenuModel.IsActive matches.
 * Clicking a row, the settings entry or the close button, or pressing Escape, hides the window
 * instead of closing it, so the same instance can be opened again. Search text goes to subscribers
 * unchanged on each edit.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DORDEDOR;

namespace DORDEDOR.Views;

public sealed class DockBrowseWindow : Window
{
    /// <summary>
    /// Code points drawn with the Segoe MDL2 Assets font family that their TextBlocks set.
    /// </summary>
    private const string SearchGlyph = "\uE721";
    private const string SettingsGlyph = "\uE713";

    private readonly TextBox _search;
    private readonly UIElement _searchField;
    /// <summary>
    /// Row containers for the two columns. Rebuild empties and refills them, and each sits inside a
    /// ScrollViewer built by Column.
    /// </summary>
    private readonly StackPanel _library = new() { Orientation = Orientation.Vertical };
    private readonly StackPanel _collections = new() { Orientation = Orientation.Vertical };
    /// <summary>
    /// Hint text layered under the transparent search TextBox; its visibility follows whether the
    /// box is empty.
    /// </summary>
    private readonly TextBlock _placeholder = new();
    /// <summary>
    /// BuildRow reads this to decide which row shows a checkmark. RefreshRows and a row click both
    /// set it.
    /// </summary>
    private DockShelfSelection _selection = DockShelfSelection.Default;

    /// <summary>
    /// Raised after the window has hidden, with the clicked row's selection.
    /// </summary>
    public event Action<DockShelfSelection>? ShelfPicked;
    /// <summary>
    /// Raised on every text change with the full current query, including when the query becomes
    /// empty.
    /// </summary>
    public event Action<string>? QueryChanged;
    public event Action? SettingsRequested;

    public DockBrowseWindow()
    {
        // A borderless, transparent window lets the rounded sheet and its shadow draw with no
        // system frame. The window stays out of the taskbar and above other windows.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Title = "DORDEDOR Browse";
        Width = 1040d;
        // The extra 160 matches the 80px margin that BuildComposition puts above and below the
        // sheet.
        Height = DockBrowseLayout.CompositionHeight + 160d;
        // Order matters: BuildSearchField places _search and BuildComposition places _searchField.
        // Each must exist before the step that reads it, or Grid.SetColumn would get a null
        // element and throw.
        _search = BuildSearch();
        _searchField = BuildSearchField();
        Content = BuildComposition();
        // A preview (tunnelling) handler catches Escape before the focused search box sees it.
        // Marking the key handled stops it from going any further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Dismiss();
        };
    }

    /// <summary>
    /// Falls back to an empty string so callers and QueryChanged subscribers never get null.
    /// </summary>
    public string Query => _search.Text ?? string.Empty;

    /// <summary>
    /// Rows are rebuilt before showing, so the first frame already has the right checkmarks. Focus
    /// goes to the search box last because an element can only take keyboard focus once its window
    /// is visible and active.
    /// </summary>
    public void Open(DockShelfSelection selection, IReadOnlyList<DockContextMenuRow> collections)
    {
        RefreshRows(selection, collections);
        if (!IsVisible) Show();
        Activate();
        _search.Focus();
    }

    /// <summary>
    /// Can run while the window is open to refresh its rows in place. _selection is stored first
    /// because BuildRow reads it for every row. Library rows come from DockContextMenuModel on each
    /// call; collection rows come from the caller.
    /// </summary>
    public void RefreshRows(DockShelfSelection selection, IReadOnlyList<DockContextMenuRow> collections)
    {
        _selection = selection;
        Rebuild(_library, DockContextMenuModel.LibraryRows());
        Rebuild(_collections, collections);
    }

    /// <summary>
    /// Hides instead of closing, so the window and its subscribers survive for the next Open. Does
    /// nothing if the window is already hidden.
    /// </summary>
    public void Dismiss()
    {
        if (IsVisible) Hide();
    }

    /// <summary>
    /// Builds the rounded, shadowed sheet and wraps it in an 80px margin. The margin keeps the
    /// shadow (blur 27, depth 9, pointing down) inside the window's transparent area instead of cut
    /// off at its edge.
    /// </summary>
    private UIElement BuildComposition()
    {
        Border sheet = new()
        {
            Width = DockBrowseLayout.FrameWidth,
            Height = DockBrowseLayout.FrameHeight,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(18d),
            Background = Resource("BvcBgPopoverBrush", Color.FromArgb(0xF0, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource("BvcLineHiBrush", Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF)),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, Opacity = 0.56, BlurRadius = 27, ShadowDepth = 9, Direction = 270,
            },
            Child = new Grid
            {
                Children =
                {
                    BuildCard(),
                    // Close sits on the sheet's corner (top 11px), not 28 in from the content.
                    BuildCloseButton(),
                },
            },
        };
        return new Grid
        {
            Margin = new Thickness(80d),
            Children = { sheet },
        };
    }

    /// <summary>
    /// Uses three rows: the search field and footer size to their content, and the list columns
    /// take the remaining height. The inner grid has two equal star columns with a fixed ColumnGap
    /// column between them for the divider, which is why the lists go in columns 0 and 2.
    /// </summary>
    private UIElement BuildCard()
    {
        Grid card = new() { Margin = new Thickness(DockBrowseLayout.Padding) };
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.RowDefinitions.Add(new RowDefinition());
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_searchField, 0);
        card.Children.Add(_searchField);

        Grid columns = new() { Margin = new Thickness(0, 22, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(DockBrowseLayout.ColumnGap) });
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.Children.Add(Column("Library", _library, 0));
        columns.Children.Add(Divider());
        columns.Children.Add(Column("Collections", _collections, 2));
        Grid.SetRow(columns, 1);
        card.Children.Add(columns);

        UIElement footer = BuildFooter();
        Grid.SetRow(footer, 2);
        card.Children.Add(footer);
        return card;
    }

    /// <summary>
    /// The divider sits centred in the gap column (index 1), so it stays midway between the lists
    /// whatever ColumnGap is.
    /// </summary>
    private UIElement Divider()
    {
        Border line = new()
        {
            Width = DockContextMenuLayout.DividerThickness,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
        };
        Grid.SetColumn(line, 1);
        return line;
    }

    /// <summary>
    /// Builds a 1px rule with a clickable Settings entry below it, both in the muted line and text
    /// colours.
    /// </summary>
    private UIElement BuildFooter()
    {
        Brush muted = Resource("BvcMutedBrush", Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF));
        StackPanel settings = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 16, 0, 0),
            Cursor = Cursors.Hand,
        };
        settings.Children.Add(new TextBlock
        {
            Text = SettingsGlyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        settings.Children.Add(new TextBlock
        {
            Text = "Settings",
            FontFamily = DockFonts.Ui,
            FontSize = 14,
            Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Hides first, then raises SettingsRequested, so the popup is already hidden when
        // subscribers run.
        settings.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Dismiss();
            SettingsRequested?.Invoke();
        };
        StackPanel footer = new();
        footer.Children.Add(new Border { Height = 1, Background = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)), Margin = new Thickness(0, 18, 0, 0) });
        footer.Children.Add(settings);
        return footer;
    }

    /// <summary>
    /// A 26px square with corner radius 13 (half its size) draws as a circle. Clicking it only
    /// hides the window and raises no event.
    /// </summary>
    private UIElement BuildCloseButton()
    {
        Border close = new()
        {
            Width = 26d,
            Height = 26d,
            CornerRadius = new CornerRadius(13d),
            Background = Resource("BvcBgPopoverSoftBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1),
            BorderBrush = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 11d, 11d, 0),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = "✕",
                FontSize = 11d,
                Foreground = Resource("BvcTextBrush", Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        close.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Dismiss();
        };
        return close;
    }

    /// <summary>
    /// Puts a heading above a scroll area that holds the given row panel. Horizontal scrolling is
    /// off, so rows take the column's width. The grid column is set here, so the caller only adds
    /// the result.
    /// </summary>
    private UIElement Column(string heading, StackPanel rows, int column)
    {
        Grid layout = new();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        TextBlock header = new()
        {
            Text = heading,
            FontFamily = DockFonts.Body,
            FontSize = 12,
            Foreground = Resource("BvcMutedBrush", Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF)),
            Margin = new Thickness(0, 0, 0, 8),
        };
        Grid.SetRow(header, 0);
        layout.Children.Add(header);
        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rows,
        };
        Grid.SetRow(scroll, 1);
        layout.Children.Add(scroll);
        Grid.SetColumn(layout, column);
        return layout;
    }

    /// <summary>
    /// Throws away every existing row element and builds new ones; nothing is reused between
    /// refreshes.
    /// </summary>
    private void Rebuild(StackPanel host, IReadOnlyList<DockContextMenuRow> rows)
    {
        host.Children.Clear();
        foreach (DockContextMenuRow row in rows) host.Children.Add(BuildRow(row));
    }

    /// <summary>
    /// active is worked out once here. The checkmark, background and hover colours stay as built
    /// until the next Rebuild, even after a click changes _selection.
    /// </summary>
    private UIElement BuildRow(DockContextMenuRow row)
    {
        bool active = DockContextMenuModel.IsActive(row, _selection);
        // Collection rows use the violet accent and library rows the sky accent, for both the
        // checkmark and the selected background.
        Brush checkmark = row.IsCollection
            ? Resource("BvcVioletBrush", Color.FromRgb(0xA7, 0x8B, 0xFA))
            : Resource("BvcSkyBrush", Color.FromRgb(0x0E, 0xA5, 0xE9));
        TextBlock label = new()
        {
            Text = row.Label, FontFamily = DockFonts.Ui, FontSize = 15,
            Foreground = Resource("BvcTextBrush", Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The fixed 22px width, even when the text is empty, keeps every label at the same x
        // whether or not its row is checked.
        TextBlock mark = new()
        {
            Text = active ? "✓" : string.Empty,
            FontFamily = DockFonts.UiSemiBold, FontSize = 13, Foreground = checkmark,
            Width = 22, VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        content.Children.Add(mark);
        content.Children.Add(label);
        Brush selected = row.IsCollection
            ? Resource("BvcBgSelectedVioletBrush", Color.FromArgb(0x24, 0xA7, 0x8B, 0xFA))
            : Resource("BvcBgSelectedSkyBrush", Color.FromArgb(0x24, 0x0E, 0xA5, 0xE9));
        // rest is the background restored after hover: the selected tint for the active row,
        // transparent for the others.
        Brush rest = active ? selected : Brushes.Transparent;
        Border border = new()
        {
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 0, 3),
            CornerRadius = new CornerRadius(10), Background = rest, Cursor = Cursors.Hand,
            Child = content,
        };
        Brush hover = Resource("BvcBgGlassHiBrush", Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
        // The active row keeps its selected tint on hover. Other rows take the glass highlight and
        // go back to transparent on leave.
        border.MouseEnter += (_, _) => border.Background = active ? selected : hover;
        border.MouseLeave += (_, _) => border.Background = rest;
        // The window hides before ShelfPicked fires. The new checkmark only appears after the next
        // RefreshRows, which Open performs.
        border.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            _selection = row.Selection;
            Dismiss();
            ShelfPicked?.Invoke(row.Selection);
        };
        return border;
    }

    /// <summary>
    /// The box is borderless and transparent, so the placeholder in the same grid cell shows
    /// through it. The caret uses the sky accent.
    /// </summary>
    private TextBox BuildSearch()
    {
        TextBox box = new()
        {
            FontFamily = DockFonts.Ui, FontSize = 15, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent, Foreground = Resource("BvcTextBrush", Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)),
            CaretBrush = Resource("BvcSkyBrush", Color.FromRgb(0x0E, 0xA5, 0xE9)),
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
        };
        // The placeholder shows only while the text is null or empty. QueryChanged fires on every
        // edit, not only when the user commits.
        box.TextChanged += (_, _) =>
        {
            _placeholder.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            QueryChanged?.Invoke(Query);
        };
        return box;
    }

    /// <summary>
    /// The placeholder goes into column 1 before the TextBox, so the box draws over it. The
    /// placeholder ignores hit testing, so a click on the hint reaches the box.
    /// </summary>
    private UIElement BuildSearchField()
    {
        Grid inside = new();
        inside.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inside.ColumnDefinitions.Add(new ColumnDefinition());
        TextBlock glyph = new()
        {
            Text = SearchGlyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
            Foreground = Resource("BvcMutedBrush", Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        Grid.SetColumn(glyph, 0);
        inside.Children.Add(glyph);
        _placeholder.Text = "Search wallpapers, tags";
        _placeholder.FontFamily = DockFonts.Ui;
        _placeholder.FontSize = 15;
        _placeholder.Foreground = Resource("BvcMutedBrush", Color.FromArgb(0xA3, 0xFF, 0xFF, 0xFF));
        _placeholder.VerticalAlignment = VerticalAlignment.Center;
        _placeholder.IsHitTestVisible = false;
        Grid.SetColumn(_placeholder, 1);
        inside.Children.Add(_placeholder);
        Grid.SetColumn(_search, 1);
        inside.Children.Add(_search);
        return new Border
        {
            Height = DockBrowseLayout.SearchHeight, Margin = new Thickness(0, 0, DockBrowseLayout.SearchRightInset, 0),
            CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 0, 16, 0),
            Background = Resource("BvcBgPanelBrush", Color.FromArgb(0xBD, 0x0A, 0x0F, 0x14)),
            BorderThickness = new Thickness(1), BorderBrush = Resource("BvcLineBrush", Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
            Child = inside,
        };
    }

    private TextBlock Link(string text, Action onClick)
    {
        TextBlock link = new()
        {
            Text = text, FontFamily = DockFonts.Ui, FontSize = 12,
            Foreground = Resource("BvcSkyBrush", Color.FromRgb(0x0E, 0xA5, 0xE9)),
            Margin = new Thickness(0, 18, 0, 0), Cursor = Cursors.Hand,
        };
        link.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            onClick();
        };
        return link;
    }

    /// <summary>
    /// Looks up a themed brush by key in the application's resources. It uses a new solid brush of
    /// the fallback colour when there is no Application, the key is missing or the resource isn't a
    /// Brush.
    /// </summary>
    private static Brush Resource(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    private static T? Resource<T>(string key) where T : class =>
        Application.Current?.TryFindResource(key) as T;
}
