using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>The building blocks the windows are made of, in the studio's light theme.</summary>
internal static class Layout
{
    public static readonly SolidColorBrush Accent = StudioTheme.Light.Brush(StudioTheme.Light.Accent);
    public static readonly SolidColorBrush Ink = StudioTheme.Light.Brush(StudioTheme.Light.Ink);

    /// <summary>Titles and sizes a window and centres it over its owner.</summary>
    public static void Style(Window window, string title, double width, double height)
    {
        window.Title = title;
        window.Width = width;
        window.Height = height;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.FontFamily = new FontFamily("Segoe UI");
    }

    /// <summary>Wrapped text in the theme's ink; <paramref name="system"/> sets it in the system's message font.</summary>
    public static TextBlock Text(string text, double size = 13, bool system = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        if (system) block.FontFamily = SystemFonts.MessageFontFamily;
        return block;
    }

    public static Button Button(string text) =>
        new() { Content = text, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0), MinWidth = 90 };

    /// <summary>Adds a numbered step heading to the panel.</summary>
    public static void Step(Panel panel, string number, string title)
    {
        var heading = Text(number + "  " + title, 16);
        heading.FontWeight = FontWeights.SemiBold;
        heading.Margin = new Thickness(0, 14, 0, 6);
        panel.Children.Add(heading);
    }

    /// <summary>Smaller text in the muted colour, for explaining the control above it.</summary>
    public static TextBlock Hint(string text)
    {
        var hint = Text(text, 12);
        hint.Foreground = StudioTheme.Light.Brush(StudioTheme.Light.Muted);
        return hint;
    }

    /// <summary>A drop-down of the items; SelectedItem is the chosen item itself.</summary>
    public static ComboBox Choice<T>(IEnumerable<T> items, int selected) =>
        new() { ItemsSource = items.ToArray(), SelectedIndex = selected, MinWidth = 180, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 8) };

    public static TextBox TextBox(string? text) =>
        new() { Text = text ?? "", Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>
    /// A read-only table whose columns come from its rows' properties, in their order; column i takes
    /// headers[i] and widths[i].
    /// </summary>
    public static DataGrid Grid(string[] headers, double[] widths)
    {
        var grid = new DataGrid { IsReadOnly = true, CanUserAddRows = false, HeadersVisibility = DataGridHeadersVisibility.Column, Margin = new Thickness(0, 2, 0, 8) };
        grid.AutoGeneratingColumn += (_, e) =>
        {
            var i = grid.Columns.Count;
            e.Column.Header = headers[i];
            e.Column.Width = widths[i];
        };
        return grid;
    }

    /// <summary>A quiet button without a frame, for going back a step.</summary>
    public static Button BackButton(string text) =>
        new() { Content = text, Padding = new Thickness(8, 6, 8, 6), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Accent };

    /// <summary>A rounded label; its child is the TextBlock holding the text.</summary>
    public static Border Badge(string text, Color back, Color ink) => new()
    {
        Background = StudioTheme.Light.Brush(back),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 2, 8, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = StudioTheme.Light.Brush(ink) },
    };

    /// <summary>A white panel with a thin frame around one block of content.</summary>
    public static Border Card(UIElement content) => new()
    {
        Background = StudioTheme.Light.Brush(StudioTheme.Light.Panel),
        BorderBrush = StudioTheme.Light.Brush(StudioTheme.Light.Border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(16, 12, 16, 12),
        Margin = new Thickness(0, 0, 0, 12),
        Child = content,
    };

    /// <summary>
    /// The Guided / Professional switch: a WrapPanel whose first child is the Guided button and whose
    /// second is the Professional one. A change is written to the preferences, then reported.
    /// </summary>
    public static FrameworkElement ReviewMode(ReviewPreferences preferences, Action<bool> changed)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 4) };
        foreach (var professional in new[] { false, true })
        {
            var choice = new RadioButton
            {
                Content = professional ? "Professional" : "Guided", GroupName = "ReviewMode",
                IsChecked = preferences.Professional == professional, Margin = new Thickness(0, 0, 16, 0),
            };
            choice.Checked += (_, _) => { preferences.Professional = professional; changed(professional); };
            panel.Children.Add(choice);
        }
        return panel;
    }

    /// <summary>The rail down a step window's left side: the brand, the step, and a summary line the window updates.</summary>
    public static FrameworkElement CreateGuidedRail(int step, string title, out Action<string> updateSummary)
    {
        var panel = new StackPanel { Margin = new Thickness(24, 22, 20, 18) };
        panel.Children.Add(new TextBlock { Text = "SolraZo", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Brand.Mint) });
        panel.Children.Add(new TextBlock { Text = $"STEP {step:00}", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 24, 0, 2) });
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
        var summary = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Brand.Mint), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(summary);
        updateSummary = text => summary.Text = text;
        return new Border { Background = new SolidColorBrush(Brand.Forest), Child = panel };
    }
}
