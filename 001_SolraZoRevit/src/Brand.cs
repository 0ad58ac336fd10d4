using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>SolraZo's own colours.</summary>
internal static class Brand
{
    public static readonly Color Mint = Color.FromRgb(178, 240, 212);
    public static readonly Color Forest = Color.FromRgb(18, 77, 60);
}
