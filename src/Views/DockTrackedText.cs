using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DORDEDOR.Views;

/// <summary>
/// Per-glyph text block that adds a fixed gap after each character, giving
/// letter spacing that a plain <see cref="TextBlock"/> does not offer.
/// The glyphs are rebuilt only when a property value actually changes.
/// </summary>
public sealed class DockTrackedText : StackPanel
{
    private double _tracking;
    private string _text = string.Empty;

    public DockTrackedText()
    {
        Orientation = Orientation.Horizontal;
        // Keep the glyphs hugging their content at the left rather than
        // stretching across the available width.
        HorizontalAlignment = HorizontalAlignment.Left;
    }

    public FontFamily FontFamily
    {
        get => TextElement.GetFontFamily(this);
        set => TextElement.SetFontFamily(this, value);
    }

    public double FontSize
    {
        get => TextElement.GetFontSize(this);
        set => TextElement.SetFontSize(this, value);
    }

    public Brush Foreground
    {
        get => TextElement.GetForeground(this);
        set => TextElement.SetForeground(this, value);
    }

    public FontWeight FontWeight
    {
        get => TextElement.GetFontWeight(this);
        set => TextElement.SetFontWeight(this, value);
    }

    /// <summary>Gap in DIPs added after every glyph except the last.</summary>
    public double Tracking
    {
        get => _tracking;
        set
        {
            // Changes smaller than 0.001 DIP are ignored, which avoids rebuilding every glyph over
            // floating-point noise.
            if (Math.Abs(_tracking - value) < 0.001) return;
            _tracking = value;
            Rebuild();
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string, so Rebuild always sees a non-null string. An
            // empty text produces no glyphs.
            var text = value ?? string.Empty;
            if (string.Equals(_text, text, StringComparison.Ordinal)) return;
            _text = text;
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // Every glyph is recreated on each change. The children inherit font, size, weight and
        // brush from this panel's attached TextElement values.
        Children.Clear();
        for (int i = 0; i < _text.Length; i++)
        {
            Children.Add(new TextBlock
            {
                Text = _text[i].ToString(),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = i == _text.Length - 1
                    ? new Thickness(0)
                    : new Thickness(0, 0, _tracking, 0)
            });
        }
    }
}
