namespace SolraZo.Core;

public static class ScaleAdvisor
{
    // The scale as the parts actually print: the model's REAL mm extent
    // divided by the chosen scale (6 m tower at 1:100 = 60 mm), because the
    // bed constrains the printed size, not the model's.
    // Common architectural scales as "X" of 1.
    public static readonly double[] Standard =
    [
        20, 25, 50, 75, 100, 150, 200, 250, 300, 400, 500, 750,
        1000, 1250, 1500, 2000, 2500, 5000,
    ];

    public static Bounds Printed(Bounds realMm, double scale) => new(
        0, 0, 0,
        realMm.X / scale, realMm.Y / scale, realMm.Z / scale);

    /// <summary>
    /// Margin is added to X and Y only; the part may also be rotated 90° on the bed. Z is compared
    /// without margin.
    /// </summary>
    public static bool Fits(Bounds printed, PrintProfile p, double margin = 4)
    {
        var x = printed.X + margin;
        var y = printed.Y + margin;
        return printed.Z <= p.BedZ && ((x <= p.BedX && y <= p.BedY) || (x <= p.BedY && y <= p.BedX));
    }

    // When nothing fits: the finest standard scale that makes the bounding
    // box fit (margin included) — the Studio's "Suggest scale" chip.
    // Largest standard scale as the last resort.
    public static double Suggest(Bounds realMm, PrintProfile p)
    {
        // Standard runs from finest to coarsest, so the first scale that fits gives the largest
        // print.
        foreach (var s in Standard)
        {
            if (Fits(Printed(realMm, s), p))
            {
                return s;
            }
        }

        return Standard[^1];
    }

    // How many whole-part pieces the model needs so each part fits the bed
    // (per axis ceil(extent / bed-with-margin), at least 1, multiplied out).
    public static int PartsNeeded(Bounds printed, PrintProfile p)
    {
        // Bed minus 2 mm per axis, floored at 1 mm to avoid dividing by zero or a negative bed.
        // E.g. 500 mm on a 256 mm bed: ceil(500/254) = 2.
        static int Count(double extent, double bed) =>
            Math.Max(1, (int)Math.Ceiling(extent / Math.Max(1, bed - 2)));

        return Count(printed.X, p.BedX) * Count(printed.Y, p.BedY) * Count(printed.Z, p.BedZ);
    }
}
