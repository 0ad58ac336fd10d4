/*
 * Checks model elements against a print profile and collects printability findings into a report.
 * Analyze validates the profile, rejects an empty list, unions element bounds for the overall
 * size, and converts every size to print scale by dividing by profile.Scale. Each element is
 * tested on its own for thin thickness, build-volume fit through Fits and unmeasured thickness, so
 * one element may yield several findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core;

public record Bounds(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
{
    public double X => MaxX - MinX; public double Y => MaxY - MinY; public double Z => MaxZ - MinZ;
    public Bounds? Intersect(Bounds o)
    {
        var b = new Bounds(Math.Max(MinX, o.MinX), Math.Max(MinY, o.MinY), Math.Max(MinZ, o.MinZ),
                           Math.Min(MaxX, o.MaxX), Math.Min(MaxY, o.MaxY), Math.Min(MaxZ, o.MaxZ));
        // Touching or disjoint boxes give a zero or negative extent on some axis, so the result is
        // null.
        return b.X > 0 && b.Y > 0 && b.Z > 0 ? b : null;
    }
    /// <summary>
    /// Min over an empty array throws, and Analyze rejects empty element lists before calling this.
    /// </summary>
    public static Bounds Union(IEnumerable<Bounds> source)
    { var b = source.ToArray(); return new(b.Min(v => v.MinX), b.Min(v => v.MinY), b.Min(v => v.MinZ),
        b.Max(v => v.MaxX), b.Max(v => v.MaxY), b.Max(v => v.MaxZ)); }
}
public record ModelElement(long Id, string Name, string Category, Bounds Bounds, double? ThicknessMm);
public record Finding(long ElementId, string Element, string Category, string Check, string Detail);
public record AnalysisReport(PrintProfile Profile, Bounds ModelBoundsMm, double PrintX, double PrintY, double PrintZ, int ElementCount, IReadOnlyList<Finding> Findings);
public static class Analyzer
{
    public static AnalysisReport Analyze(IReadOnlyList<ModelElement> elements, PrintProfile profile)
    {
        profile.Validate();
        if (elements.Count == 0) throw new ArgumentException("No supported model elements with geometry bounds were found.");
        var union = Bounds.Union(elements.Select(e => e.Bounds)); var findings = new List<Finding>();
        foreach (var element in elements)
        {
            // Example: 200 mm raw at Scale 100 gives 2.00 mm, which is flagged when MinWall is
            // 2.5.
            if (element.ThicknessMm is { } raw) { var thickness = raw / profile.Scale; if (thickness < profile.MinWall) findings.Add(new(element.Id, element.Name, element.Category, "Thin nominal thickness", $"{thickness:F2} mm at print scale; target is {profile.MinWall:F2} mm. Review before printing.")); }
            if (!Fits(element.Bounds.X / profile.Scale, element.Bounds.Y / profile.Scale, element.Bounds.Z / profile.Scale, profile)) findings.Add(new(element.Id, element.Name, element.Category, "Build volume", "Bounding box exceeds build volume in all six axis-aligned orientations. Review splitting or orientation."));
            if (element.ThicknessMm is null) findings.Add(new(element.Id, element.Name, element.Category, "Detail review", "Local feature thickness is not measured. Review frames, projections, openings and disconnected geometry."));
        }
        return new(profile, union, union.X / profile.Scale, union.Y / profile.Scale, union.Z / profile.Scale, elements.Count, findings);
    }
    /// <summary>
    /// Sorting both triples and pairing smallest with smallest covers all six axis-aligned
    /// orientations: 300×100×50 on a 250×210×220 bed fails since 300 exceeds 250. The 1e-8 slack
    /// absorbs rounding.
    /// </summary>
    public static bool Fits(double x,double y,double z,PrintProfile p){ var a=new[]{x,y,z}.Order().ToArray(); var b=new[]{p.BedX,p.BedY,p.BedZ}.Order().ToArray(); return a.Zip(b).All(v=>v.First<=v.Second+1e-8); }
}
