using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace SolraZo.Revit;

/// <summary>
/// The brand's mark being printed: the logomark is cut into horizontal layers that are laid
/// down from the bottom up, with a glowing head on the layer being written and a small
/// nozzle that sweeps back and forth along it. Unprinted layers show as a faint ghost.
/// The mark keeps its aspect ratio at any size.
/// </summary>
internal sealed class PrintAnimation : FrameworkElement
{
    private const int Layers = 64;
    private const int TraceSamples = 220;
    private const double PrintDuration = 2.8;
    private const double StepCycle = PrintDuration + 0.9;
    private const double ScanTravel = 0.45;

    public Color Accent { get; set; } = Brand.Mint;
    public Color Glow { get; set; } = Brand.MintVivid;
    public bool Looping { get; set; } = true;
    /// <summary>Printed fraction (0..1) used when not looping.</summary>
    public double Progress { get; set; }
    public double Ghost { get; set; } = 0.14; // opacity of unprinted layers

    private readonly Geometry mark = Brand.Logomark;
    private readonly Rect bounds;
    private readonly (double L, double R)[][] spans; // per layer (top-down), ink runs
    private readonly Stopwatch clock = new();
    private bool hooked;

    public PrintAnimation()
    {
        IsHitTestVisible = false;
        bounds = mark.Bounds;

        // Each layer is sampled along its centre line and stored as runs of filled x ranges.
        spans = new (double, double)[Layers][];
        for (int i = 0; i < Layers; i++)
        {
            // Layers are sampled at their centre line, and index 0 is the top row.
            double y = bounds.Top + (i + 0.5) * bounds.Height / Layers;
            var runs = new List<(double, double)>();
            double? start = null;
            for (int s = 0; s <= TraceSamples; s++)
            {
                double x = bounds.Left + s * bounds.Width / TraceSamples;
                // The last sample never counts as ink, so a run that reaches the right edge is
                // still closed and stored.
                bool ink = s < TraceSamples && mark.FillContains(new Point(x, y));
                if (ink && start is null) start = x;
                if (!ink && start is { } a) { runs.Add((a, x)); start = null; }
            }
            spans[i] = runs.ToArray();
        }

        IsVisibleChanged += (_, _) => Hook();
        Unloaded += (_, _) => Unhook();
    }

    private void Hook()
    {
        // Looping is read only when visibility changes, so set it before the element is shown.
        if (IsVisible && Looping)
        {
            if (!hooked) { CompositionTarget.Rendering += Tick; hooked = true; }
            // Each time the element becomes visible, the print restarts from empty.
            clock.Restart();
        }
        else Unhook();
    }

    private void Unhook()
    {
        if (hooked) { CompositionTarget.Rendering -= Tick; hooked = false; }
        clock.Stop();
    }

    private void Tick(object? sender, EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size available)
    {
        double k = bounds.Width / bounds.Height;
        // An unset Height under unbounded height falls back to 150.
        double height = double.IsNaN(Height) ? (double.IsInfinity(available.Height) ? 150 : available.Height) : Height;
        // If the height does not fit the width, it is reduced to keep the mark's aspect ratio.
        if (!double.IsInfinity(available.Width) && height * k > available.Width) height = available.Width / k;
        return new Size(height * k, height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualHeight <= 0 || bounds.IsEmpty) return;
        double scale = Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height);
        double ox = (ActualWidth - bounds.Width * scale) / 2 - bounds.Left * scale;
        double oy = (ActualHeight - bounds.Height * scale) / 2 - bounds.Top * scale;

        Point Screen(double x, double y) => new(ox + x * scale, oy + y * scale);

        double progress = Progress;
        double t = clock.Elapsed.TotalSeconds;
        if (Looping)
        {
            double cycle = t % StepCycle;
            // Each cycle holds the finished mark for 0.9 s before restarting, so a full cycle is
            // 3.7 s.
            progress = cycle < PrintDuration ? cycle / PrintDuration : 1;
        }
        // With 64 layers, progress 0.5 rounds to 32 lit layers.
        int lit = (int)Math.Round(progress * Layers);
        double layerH = bounds.Height / Layers;

        var printed = Brand.Frozen(Accent);
        // Ghost is expected in 0..1, and the default 0.14 gives alpha 35.
        var idle = Brand.Frozen(Color.FromArgb((byte)(255 * Ghost), Accent.R, Accent.G, Accent.B)); // unprinted depth

        for (int i = 0; i < Layers; i++)
        {
            // Layers are stored top-down but print from the bottom, so the last lit indices are
            // done; lit 16 marks layers 48 to 63.
            bool done = i >= Layers - lit;
            foreach (var (L, R) in spans[i])
            {
                double y = bounds.Top + i * layerH;
                // Leave a small gap above each layer so the layers read as separate passes.
                var a = Screen(L, y + layerH * 0.18);
                var b = Screen(R, y + layerH);
                dc.DrawRectangle(done ? printed : idle, null, new Rect(a, b));
            }
        }

        // A finished print has no head, and a non-looping print at zero shows none.
        if (lit >= Layers || (lit <= 0 && !Looping)) return;
        // The head is the row just above the printed ones.
        int headIndex = Math.Clamp(Layers - 1 - lit, 0, Layers - 1); // screen row being written now
        while (headIndex > 0 && spans[headIndex].Length == 0) headIndex--;
        var head = spans[headIndex];
        if (head.Length == 0) return;
        double headY = bounds.Top + headIndex * layerH;
        var glowAA = Brand.Frozen(Color.FromArgb(80, Glow.R, Glow.G, Glow.B));
        var glowBright = Brand.Frozen(Glow);
        foreach (var (L, R) in head)
        {
            // Dim halo 2px around the head layer, then the bright layer itself.
            var a = Screen(L, headY);
            var b = Screen(R, headY + layerH);
            dc.DrawRectangle(glowAA, null, new Rect(a.X - 2, a.Y - 2, b.X - a.X + 4, b.Y - a.Y + 4));
            dc.DrawRectangle(glowBright, null, new Rect(a, b));
        }

        // The nozzle sweeps back and forth between the head layer's outer edges.
        double cl = head[0].L, cr = head[^1].R;
        // Triangle wave: one edge-to-edge pass takes 0.45 s, and phase 0..2 folds to 0..1..0.
        double phase = t / ScanTravel % 2;
        phase = phase < 1 ? phase : 2 - phase;
        var c = Screen(cl + (cr - cl) * phase, headY);

        // The nozzle is drawn in fixed pixels upward from just above the layer top, so it does not
        // scale with the mark.
        double cx = c.X, cy = c.Y - 1;
        var tip = new StreamGeometry();
        using (var g = tip.Open())
        {
            g.BeginFigure(new Point(cx, cy), isFilled: true, isClosed: true);
            g.PolyLineTo(new[]
            {
                new Point(cx - 4, cy - 6), new Point(cx - 4, cy - 8),
                new Point(cx - 8, cy - 8), new Point(cx - 8, cy - 17), new Point(cx + 5, cy - 17),
                new Point(cx + 8, cy - 14), new Point(cx + 8, cy - 8),
                new Point(cx + 4, cy - 8), new Point(cx + 4, cy - 6)
            }, isStroked: true, isSmoothJoin: false);
        }
        tip.Freeze();
        dc.DrawGeometry(glowBright, null, tip);
    }
}
