/*
 * Rebuilds a panel as a list of the strings in PaywallBenefits.All. Each entry becomes a
 * horizontal row with an icon glyph and wrapping text, styled from named application resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DORDEDOR.Services;

namespace DORDEDOR.Views;

internal static class PaywallBenefitList
{
    public static void Fill(Panel panel)
    {
        panel.Children.Clear();
        foreach (var benefit in PaywallBenefits.All)
        {
            var check = new TextBlock
            {
                Text = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12, Width = 16, VerticalAlignment = VerticalAlignment.Center
            };
            // A resource reference, unlike a direct value, picks up later changes to the named
            // brush.
            check.SetResourceReference(TextBlock.ForegroundProperty, "BvcSkyBrush");
            var text = new TextBlock
            {
                Text = benefit, Width = 264, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0, 0, 0)
            };
            text.SetResourceReference(FrameworkElement.StyleProperty, "BvcBody");
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 8, 0, 0),
                Children = { check, text }
            });
        }
    }
}
