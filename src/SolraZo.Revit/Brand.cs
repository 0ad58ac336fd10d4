using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>SolraZo's own colours.</summary>
internal static class Brand
{
    public static readonly Color Mint = Color.FromRgb(178, 240, 212);
    public static readonly Color Forest = Color.FromRgb(18, 77, 60);
    public static readonly Color MintVivid = Color.FromRgb(46, 232, 160);

    /// <summary>The mark in its plainest form: a square with one corner cut, as the studio's cards are.</summary>
    public static readonly Geometry Logomark = (Geometry)Geometry.Parse("M0,0 H48 V36 L36,48 H0 Z").GetAsFrozen();

    /// <summary>
    /// The ribbon icon: the mark at size by size pixels, forest green on Revit's light theme and mint on
    /// its dark one.
    /// </summary>
    public static ImageSource RibbonIcon(int size, bool light)
    {
        var mark = Logomark.Clone();
        mark.Transform = new ScaleTransform(size / 48.0, size / 48.0);
        var icon = new DrawingImage(new GeometryDrawing(Frozen(light ? Forest : Mint), null, mark));
        icon.Freeze();
        return icon;
    }

    /// <summary>A frozen brush of the colour, safe to share between controls.</summary>
    public static SolidColorBrush Frozen(Color color) => StudioTheme.Light.Brush(color);
}
