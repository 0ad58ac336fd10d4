using System.Windows;
using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>The colours the studio's windows are drawn in.</summary>
internal sealed record StudioTheme(Color Back, Color Panel, Color Border, Color Ink, Color Muted, Color Accent,
    Color Good, Color GoodBack, Color Warn, Color WarnBack, Color Bad)
{
    public static readonly StudioTheme Light = new(
        Back: Color.FromRgb(246, 249, 247), Panel: Colors.White, Border: Color.FromRgb(208, 222, 215),
        Ink: Color.FromRgb(24, 32, 29), Muted: Color.FromRgb(96, 110, 104), Accent: Brand.Forest,
        Good: Color.FromRgb(30, 120, 80), GoodBack: Color.FromRgb(225, 245, 234),
        Warn: Color.FromRgb(150, 95, 0), WarnBack: Color.FromRgb(253, 243, 220), Bad: Color.FromRgb(180, 40, 40));

    /// <summary>Text set on the accent colour.</summary>
    public Color AccentText { get; init; } = Colors.White;

    /// <summary>A frozen brush of the colour, safe to share between controls.</summary>
    public SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Sets the window's background and its text colour.</summary>
    public void Apply(Window window)
    {
        window.Background = Brush(Back);
        window.Foreground = Brush(Ink);
    }
}
