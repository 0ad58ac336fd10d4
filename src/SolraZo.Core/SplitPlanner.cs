/*
 * Plans how a model box is divided into printable cells. Each axis gets ceil(extent / bed size)
 * cells, and the counts are checked against ExportBudget.MaxCells per axis and in total.
 * PrintRules.AxisCuts supplies the boundary coordinates, and a cell is built for each grid
 * position. Any cut preferences add assembly and facade warnings.
 */
using System.Linq;
namespace SolraZo.Core;

public static class SplitPlanner
{
    public static SplitPlan Create(Bounds bounds, PrintProfile profile, bool split, CutPreferences? preferences = null)
    {
        profile.Validate();
        // The derived extents are checked along with the corners, because a zero or negative size
        // would give no valid cell count.
        if (new[] { bounds.MinX, bounds.MinY, bounds.MinZ, bounds.MaxX, bounds.MaxY, bounds.MaxZ, bounds.X, bounds.Y, bounds.Z }
            .Any(v => !double.IsFinite(v)) || bounds.X <= 0 || bounds.Y <= 0 || bounds.Z <= 0)
            throw new ArgumentException("Geometry must have finite, positive dimensions at the selected scale.");
        int Count(double extent, double limit)
        {
            // For example, an extent of 450 with a bed of 200 gives ceil(2.25) = 3 cells.
            double v = Math.Ceiling(extent / limit);
            // This is checked before the cast to int, so infinite or very large ratios cannot
            // overflow.
            if (!double.IsFinite(v) || v > ExportBudget.MaxCells)
                throw new ArgumentException("This scale needs too many split cells. Use a smaller physical model or select less geometry (maximum 256 cells).");
            return Math.Max(1, (int)v);
        }
        int nx = split ? Count(bounds.X, profile.BedX) : 1;
        int ny = split ? Count(bounds.Y, profile.BedY) : 1;
        int nz = split ? Count(bounds.Z, profile.BedZ) : 1;
        // The product is taken as long because each axis count alone can be up to MaxCells.
        if ((long)nx * ny * nz > ExportBudget.MaxCells)
            throw new ArgumentException("More than 256 split cells would be needed. Increase the scale denominator or narrow the selection.");
        // Each axis array must hold at least count + 1 boundaries for the cell loop to index them.
        var xs = split ? PrintRules.AxisCuts(bounds.MinX, bounds.MaxX, profile.BedX, preferences?.X) : new[] { bounds.MinX, bounds.MaxX };
        var ys = split ? PrintRules.AxisCuts(bounds.MinY, bounds.MaxY, profile.BedY, preferences?.Y) : new[] { bounds.MinY, bounds.MaxY };
        var zs = split ? PrintRules.AxisCuts(bounds.MinZ, bounds.MaxZ, profile.BedZ, preferences?.Z) : new[] { bounds.MinZ, bounds.MaxZ };
        var cells = new List<SplitCell>();
        // Cells are numbered from 1, with x varying fastest, then y, then z.
        for (int cz = 0; cz < nz; cz++)
            for (int cy = 0; cy < ny; cy++)
                for (int cx = 0; cx < nx; cx++)
                    cells.Add(new SplitCell(cells.Count + 1, cx + 1, cy + 1, cz + 1,
                        new Bounds(xs[cx], ys[cy], zs[cz], xs[cx + 1], ys[cy + 1], zs[cz + 1])));
        var warnings = new List<string>();
        if (preferences is not null)
        {
            warnings.Add($"Presentation face: {preferences.Facade}. Assembly: glue; no joint clearance or pins generated.");
            warnings.Add("Preferred seams are selected only when compatible with build volume and the minimum grid cell count; other cuts use balanced spacing.");
            // Cuts along X cross faces that look toward ±Y, and cuts along Y cross faces that look
            // toward ±X.
            if ((preferences.Facade == PresentationFace.NegativeY || preferences.Facade == PresentationFace.PositiveY) && nx > 1 ||
                (preferences.Facade == PresentationFace.NegativeX || preferences.Facade == PresentationFace.PositiveX) && ny > 1)
                warnings.Add("FACADE REVIEW: build volume requires cuts across the selected presentation face. Review or change the physical scale/hidden-seam coordinates.");
        }
        return new SplitPlan(nx, ny, nz, cells, warnings);
    }
}
