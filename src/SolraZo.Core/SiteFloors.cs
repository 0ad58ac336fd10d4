using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core;

/// <summary>
/// Detects thin floors near ground level that approximate site terrain.
/// </summary>
public static class SiteFloors
{
    public enum Kind { Floor = 0, Roof = 1, Terrain = 2, Other = 3 }

    /// <summary>One element: stream index, bucket, and bounding box in millimetres.</summary>
    public sealed record Item(int Index, Kind Kind, Bounds Box);

    /// <summary>Thickest floor still treated as a site candidate.</summary>
    public const double MaxThicknessMm = 500d;
    /// <summary>Window above ground level.</summary>
    public const double AboveGroundMm = 1500d;
    /// <summary>Window below ground level.</summary>
    public const double BelowGroundMm = 500d;
    /// <summary>A candidate floor is kept out when a floor or roof starts strictly above
    /// floor.MaxZ + this and the floor's XY centre lies within that element's footprint.</summary>
    public const double ClearanceMm = 1000d;

    /// <summary>Thin floors with MaxZ inside
    /// [terrain.MinZ − BelowGroundMm, terrain.MaxZ + AboveGroundMm], minus those covered
    /// by floors or roofs above. With no terrain the window is anchored at the lowest
    /// floor's MaxZ. Returns the stream indices.</summary>
    public static HashSet<int> Detect(IReadOnlyList<Item> items)
    {
        var floors = items.Where(i => i.Kind == Kind.Floor).ToList();
        var result = new HashSet<int>();
        if (floors.Count == 0)
        {
            return result;
        }

        double lo, hi;
        var terrain = items.Where(i => i.Kind == Kind.Terrain).ToList();
        if (terrain.Count > 0)
        {
            // Several terrain elements widen the window to span them all: lowest bottom -2000 and
            // highest top 300 give [-2500, 1800].
            lo = terrain.Min(t => t.Box.MinZ) - BelowGroundMm;
            hi = terrain.Max(t => t.Box.MaxZ) + AboveGroundMm;
        }
        else
        {
            // With no terrain the lowest floor top anchors the window, so a top of 0 gives [-500,
            // 1500].
            var floorLevelZ = floors.Min(f => f.Box.MaxZ);
            lo = floorLevelZ - BelowGroundMm;
            hi = floorLevelZ + AboveGroundMm;
        }

        var floorsAndRoofs = items.Where(i => i.Kind is Kind.Floor or Kind.Roof).ToList();
        foreach (var f in floors)
        {
            var b = f.Box;
            // Both window bounds are inclusive.
            if (b.Z > MaxThicknessMm || b.MaxZ < lo || b.MaxZ > hi)
            {
                continue;
            }
            var cx = (b.MinX + b.MaxX) / 2.0;
            var cy = (b.MinY + b.MaxY) / 2.0;
            // Covered when another floor or roof starts more than ClearanceMm above this floor's
            // top and its footprint holds this floor's XY centre; with a top at 0, an element
            // starting at exactly 1000 does not count, but one at 1001 does.
            var overlapped = floorsAndRoofs.Any(c =>
                c.Index != f.Index && c.Box.MinZ > b.MaxZ + ClearanceMm
                && cx >= c.Box.MinX && cx <= c.Box.MaxX
                && cy >= c.Box.MinY && cy <= c.Box.MaxY);
            if (!overlapped)
            {
                result.Add(f.Index);
            }
        }
        return result;
    }
}
