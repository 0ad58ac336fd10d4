using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>
/// A model being printed — the ghost of it mint-tinted under a vivid layer stepping in
/// behind the nozzle — as a <see cref="FrameworkElement"/>. Only painted while shown: hidden or
/// unloaded it stops itself and pays nothing.
/// </summary>
internal sealed class PrintAnimation : FrameworkElement
{
    /// <summary>
    /// Mint on the black stage. The attention-getting animation is vivid green rather than the brand
    /// navy: of the laser colours, mint is the bold one, and this surface is where it earns that.
    /// </summary>
    public Color Accent { get; set; } = Brand.Mint;
    public Color Glow { get; set; } = Brand.MintVivid;
    public bool Looping { get; set; } = true;
    public double Progress { get; set; }

    /// <summary>The ghost under the glow — barely there, so the vivid part reads.</summary>
    public double Ghost { get; set; } = 0.14;

    private const int Layers = 64;
    private readonly Rect bounds;
    private readonly (double Left, double Right)[][] spans;

    private bool hooked;
    private readonly Geometry mark = Brand.Logomark;
    private readonly Stopwatch clock = new();

    public PrintAnimation()
    {
        IsHitTestVisible = false;
        bounds = mark.Bounds;

        // The glyph as rows: what each line of the laser is across. Ranges out of a horizontal slice,
        // so the drawing does one thing per row and never asks the window which screen pixel is which.
        spans = new (double Left, double Right)[Layers][];
        for (var row = 0; row < Layers; row++)
        {
            // Each row is sampled through its vertical centre, so a thin stroke that only grazes a
            // row's edge does not count as filled.
            var y = bounds.Top + (row + 0.5) * bounds.Height / Layers;
            var spansInRow = new List<(double, double)>();
            double? start = null;

            // The row is sampled at 221 points. The last sample is always treated as empty, so a
            // run that reaches the right edge still closes at bounds.Right instead of being
            // dropped.
            for (var step = 0; step <= 220; step++)
            {
                var x = bounds.Left + step * bounds.Width / 220.0;
                var filled = step < 220 && mark.FillContains(new Point(x, y));
                if (filled && start is null)
                    start = x;

                if (!filled && start is { } from)
                {
                    spansInRow.Add((from, x));
                    start = null;
                }
            }

            spans[row] = spansInRow.ToArray();
        }

        // Visibility drives the frame hook. Becoming visible subscribes to Rendering, and becoming
        // hidden unsubscribes, so a hidden element asks for no frames.
        IsVisibleChanged += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
    }

    private void Hook()
    {
        if (IsVisible && Looping)
        {
            if (!hooked)
            {
                CompositionTarget.Rendering += Tick;
                hooked = true;
            }
            // The clock restarts every time the element is shown, so the loop always begins from
            // an empty build.
            clock.Restart();
        }
        else
            Unhook();
    }

    private void Unhook()
    {
        if (hooked)
        {
            CompositionTarget.Rendering -= Tick;
            hooked = false;
        }
        clock.Stop();
    }

    /// <summary>
    /// Every composition frame simply repaints. OnRender reads the clock, so the animation runs
    /// from elapsed time, not from how many frames were drawn.
    /// </summary>
    private void Tick(object? sender, EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size available)
    {
        // As tall as it needs to be to be the mark rather than a sliver of it: a window that gives the
        // stage half its height, or an early measure that says zero, still gets a proportionate glyph.
        // Capped by the width it was asked for, so a narrow page keeps it contained instead of spilling.
        var ratio = bounds.Width / bounds.Height;
        // An explicit Height wins. An unbounded measure falls back to 150, because an infinite
        // desired size is not allowed.
        var height = !double.IsNaN(Height) ? Height : double.IsInfinity(available.Height) ? 150 : available.Height;
        if (!double.IsInfinity(available.Width) && height * ratio > available.Width)
            height = available.Width / ratio;
        return new Size(height * ratio, height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A zero height or an empty glyph would make the scale divide by zero or produce NaN, so
        // nothing is drawn.
        if (ActualHeight <= 0 || bounds.IsEmpty)
            return;

        var scale = Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height);
        var ox = (ActualWidth - bounds.Width * scale) / 2 - bounds.Left * scale;
        var oy = (ActualHeight - bounds.Height * scale) / 2 - bounds.Top * scale;

        Point Screen(double x, double y) => new(ox + x * scale, oy + y * scale);

        var p = Progress;
        var t = clock.Elapsed.TotalSeconds;
        if (Looping)
        {
            const double hold = 2.8, reset = 0.9, cycle = hold + reset;
            var loop = t % cycle;
            // Each cycle lasts 3.7 s. For the first 2.8 s the build runs from 0 to 1, then it
            // holds full for 0.9 s. At t = 1.4 s, p = 0.5 and cutoff = 32.
            p = loop < hold ? loop / hold : 1;
        }
        var cutoff = (int)Math.Round(p * Layers);
        var lift = bounds.Height / Layers;

        // Brushes frozen once, outside the loop, rather than a fresh one per run.
        var glowing = Brand.Frozen(Accent);
        // Ghost maps to alpha, so 0.14 gives about 35 of 255.
        var dim = Brand.Frozen(Color.FromArgb((byte)(255 * Ghost), Accent.R, Accent.G, Accent.B));
        for (var row = 0; row < Layers; row++)
        {
            // Printing starts at the bottom. Row 0 is the top, so a cutoff of 16 lights rows 48 to
            // 63.
            var printed = row >= Layers - cutoff;
            foreach (var (left, right) in spans[row])
            {
                var y = bounds.Top + row * lift;
                // The top 18% of each layer is left unpainted, which leaves visible seams between
                // layers.
                var p1 = Screen(left, y + lift * 0.18);
                var p2 = Screen(right, y + lift);
                dc.DrawRectangle(printed ? glowing : dim, null, new Rect(p1, p2));
            }
        }

        // Once every layer is printed there is no layer left to write, so the nozzle is hidden. At
        // zero progress it is hidden too, unless the element is looping.
        if (cutoff >= Layers || (cutoff <= 0 && !Looping))
            return;

        // The layer the laser is writing right now: the vivid one, with a soft halo under
        // it (two overdrawn rectangles read as one blurred fill at this size, both frozen).
        var nextRow = Math.Clamp(Layers - 1 - cutoff, 0, Layers - 1);
        // If the target row has no ink, the search walks upward to the nearest row that has some.
        // Row 0 may still be empty, which the next check handles.
        while (nextRow > 0 && spans[nextRow].Length == 0)
            nextRow--;
        var layer = spans[nextRow];
        if (layer.Length == 0)
            return;

        var layerY = bounds.Top + nextRow * lift;
        var halo = Brand.Frozen(Color.FromArgb((byte)80, Glow.R, Glow.G, Glow.B));
        var leading = Brand.Frozen(Glow);
        foreach (var (left, right) in layer)
        {
            var a = Screen(left, layerY);
            var b = Screen(right, layerY + lift);
            dc.DrawRectangle(halo, null, new Rect(a.X - 2, a.Y - 2, b.X - a.X + 4, b.Y - a.Y + 4));
            dc.DrawRectangle(leading, null, new Rect(a, b));
        }

        // A nozzle head on the layer being written: a pointed tip under a squared body with one
        // chamfered corner, sweeping back and forth across the layer, inked in the glow colour.
        var layerLeft = layer[0].Left;
        var layerRight = layer[^1].Right;
        // This is a triangle wave with a 0.9 s period. The nozzle goes left to right in 0.45 s and
        // back in the next 0.45 s.
        var sweep = t / 0.45 % 2.0;
        sweep = sweep < 1 ? sweep : 2 - sweep;
        var headScreen = Screen(layerLeft + (layerRight - layerLeft) * sweep, layerY);
        var hx = headScreen.X;
        // The tip sits one pixel above the layer's top edge, so it appears to rest on the layer.
        var hy = headScreen.Y - 1;

        var head = new StreamGeometry();
        using (var hc = head.Open())
        {
            hc.BeginFigure(new Point(hx, hy), true, true);
            hc.PolyLineTo([
                new Point(hx - 4, hy - 6),
                new Point(hx - 4, hy - 8),
                new Point(hx - 8, hy - 8),
                new Point(hx - 8, hy - 17),
                new Point(hx + 5, hy - 17),
                new Point(hx + 8, hy - 14),
                new Point(hx + 8, hy - 8),
                new Point(hx + 4, hy - 8),
                new Point(hx + 4, hy - 6),
            ], true, false);
        }
        head.Freeze();
        dc.DrawGeometry(leading, null, head);
    }
}
