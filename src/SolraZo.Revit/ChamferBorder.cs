/*
 * Draws a card outline with two cut corners, filling and stroking one closed figure. A change to
 * the fill, stroke or cut size causes a fresh render.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>A card: a border whose top-left and bottom-right corners are cut off by <see cref="Cut"/>.</summary>
public sealed class ChamferBorder : Border
{
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill), typeof(Brush),
        typeof(ChamferBorder), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke), typeof(Brush),
        typeof(ChamferBorder), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut), typeof(double),
        typeof(ChamferBorder), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The cut is capped at half the smaller side, so the diagonals can never cross. For
        // example, a Cut of 20 on a 30 by 100 card becomes 15.
        double w = ActualWidth, h = ActualHeight, c = Math.Min(Cut, Math.Min(w, h) / 2);
        var outline = new StreamGeometry();
        using (var g = outline.Open())
        {
            // Half-pixel insets put the one-pixel stroke on pixel centres. The figure runs
            // clockwise from the end of the top-left cut, and closing it draws that cut's
            // diagonal.
            g.BeginFigure(new Point(c, 0.5), true, true);
            g.PolyLineTo(new[] { new Point(w - 0.5, 0.5), new Point(w - 0.5, h - c), new Point(w - c, h - 0.5),
                new Point(0.5, h - 0.5), new Point(0.5, c) }, true, false);
        }
        outline.Freeze();
        // With no Stroke the shape is only filled, and a null Fill leaves just the outline.
        dc.DrawGeometry(Fill, Stroke is null ? null : new Pen(Stroke, 1), outline);
    }
}
