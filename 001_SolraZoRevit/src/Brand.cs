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

    /// <summary>A frozen brush of the colour, safe to share between controls.</summary>
    public static SolidColorBrush Frozen(Color color) => StudioTheme.Light.Brush(color);
}
