/*
 * Draws an isometric block over ruled lines and sizes the block from the scale denominator, so a
 * larger denominator gives a smaller block.
 */
using System.Windows;
using System.Windows.Media;
namespace SolraZo.Revit;
// Simple printed-scale schematic, entirely vector and culture-invariant.
internal sealed class ScaleIllustration : FrameworkElement
{
    private double denominator = 100d;
    /// <summary>
    /// Write-only; each assignment schedules a re-render through InvalidateVisual.
    /// </summary>
    internal double Denominator { set { denominator = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var width = ActualWidth; var height = ActualHeight;
        Pen paper = new(new SolidColorBrush(Color.FromRgb(37, 62, 77)), 1);
        for (var i = 0; i < 8; i++) { var y = 24 + i * 18d; dc.DrawLine(paper, new Point(0, y), new Point(width, y)); }
        // Size falls with the square root of the denominator and is clamped to 32–130. At 1:100 it
        // is 110 and at 1:200 about 78. At 1:25 it would be 220, so it is capped at 130.
        var blockSize = Math.Clamp(110 * Math.Sqrt(100 / denominator), 32, 130);
        var x = width * 0.48; var y0 = height * 0.70;
        Point p1 = new(x - blockSize * .65, y0 - blockSize * .12), p2 = new(x, y0 + blockSize * .12), p3 = new(x + blockSize * .65, y0 - blockSize * .20), p4 = new(x, y0 - blockSize * .44);
        var up = new Vector(0, -blockSize * .62);
        void Section(Point[] pts, Color fill)
        {
            StreamGeometry geometry = new();
            using (var g = geometry.Open()) { g.BeginFigure(pts[0], true, true); g.PolyLineTo(pts.Skip(1).ToArray(), true, false); }
            dc.DrawGeometry(new SolidColorBrush(fill), new Pen(new SolidColorBrush(Color.FromRgb(90, 219, 203)), 1.3), geometry);
        }
        // The side faces are drawn before the top face, so the top face is painted over their
        // shared upper edges.
        Section([p1, p2, p2 + up, p1 + up], Color.FromRgb(23, 88, 94)); Section([p2, p3, p3 + up, p2 + up], Color.FromRgb(19, 62, 77)); Section([p1 + up, p2 + up, p3 + up, p4 + up], Color.FromRgb(36, 119, 119));
        Pen grid = new(new SolidColorBrush(Color.FromRgb(86, 171, 175)), .8);
        // Three lines at quarter heights across both side faces.
        for (var i = 1; i < 4; i++) { var f = up * (i / 4d); dc.DrawLine(grid, p1 + f, p2 + f); dc.DrawLine(grid, p2 + f, p3 + f); }
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(86, 205, 187)), 1), new Point(x - blockSize * .65, y0 + 24), new Point(x + blockSize * .65, y0 + 24));
    }
}
