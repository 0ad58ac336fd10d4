/*
 * Scales each element's size and optional thickness down by the profile scale and collects review
 * findings for thin walls, for boxes that fit the build volume in no orientation, and for
 * unmeasured thickness. One element may gather several findings, and the report also carries the
 * union of all bounds at print scale.
 */
namespace SolraZo.Core;

using System;
using System.Collections.Generic;
using System.Linq;

public static class Analyzer
{
    public static AnalysisReport Analyze(IReadOnlyList<ModelElement> elements, PrintProfile profile)
    {
        profile.Validate();
        if (elements.Count == 0) throw new ArgumentException("No supported model elements with geometry bounds were found.");
        var overall = Bounds.Union(elements.Select(e => e.Bounds));
        var findings = new List<Finding>();
        foreach (var e in elements)
        {
            if (e.ThicknessMm is { } raw)
            {
                // Scale divides model size, so a 150 mm wall at scale 100 becomes 1.50 mm.
                var nominal = raw / profile.Scale;
                if (nominal < profile.MinWall) findings.Add(new(e.Id, e.Name, e.Category, "Thin nominal thickness", $"{nominal:F2} mm at print scale; target is {profile.MinWall:F2} mm. Review before printing."));
            }
            if (!Fits(e.Bounds.X / profile.Scale, e.Bounds.Y / profile.Scale, e.Bounds.Z / profile.Scale, profile)) findings.Add(new(e.Id, e.Name, e.Category, "Build volume", "Bounding box exceeds build volume in all six axis-aligned orientations. Review splitting or orientation."));
            if (e.ThicknessMm is null) findings.Add(new(e.Id, e.Name, e.Category, "Detail review", "Local feature thickness is not measured. Review frames, projections, openings and disconnected geometry."));
        }
        return new(profile, overall, overall.X / profile.Scale, overall.Y / profile.Scale, overall.Z / profile.Scale, elements.Count, findings);
    }
    /// <summary>
    /// Sorts the box sizes and the bed sizes ascending and pairs them. For example, 300×100×50
    /// against a 200×250×320 bed compares 50≤200, 100≤250 and 300≤320, so it fits.
    /// </summary>
    public static bool Fits(double x, double y, double z, PrintProfile p)
        => new[] { x, y, z }.OrderBy(v => v).Zip(new[] { p.BedX, p.BedY, p.BedZ }.OrderBy(v => v)).All(v => v.First <= v.Second + 1e-8);
}
