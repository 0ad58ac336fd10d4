namespace SolraZo.Core;

/// <summary>
/// An opening in the exterior envelope, described by its center, local axes,
/// size and seal depth.
/// </summary>
public record EnvelopeOpening(long ElementId, Point3 Center, Point3 Right, Point3 Up, Point3 Outward, double Width, double Height, double SealDepth, bool NeedsReview = false, string Explanation = "") {
    /// <summary>
    /// Positive when p lies behind the center, against Outward. With a unit Outward, p = Center -
    /// 0.2·Outward gives 0.2.
    /// </summary>
    public double Depth(Point3 p) => Dot(Center - p, Outward);

    public bool Contains(Point3 p, double minDepth, double maxDepth, double margin = 0) => Math.Abs(Dot(p - Center, Right)) <= Width / 2 + margin && Math.Abs(Dot(p - Center, Up)) <= Height / 2 + margin && Depth(p) >= minDepth - margin && Depth(p) <= maxDepth + margin;

    public static double Dot(Point3 a, Point3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}
public record ExteriorIssue(string Code, long[] ElementIds, string Detail, bool Blocking);
public record FilledRegion(int Cells, Bounds BoundsMm);
public record ExteriorResult(IReadOnlyList<PrintPart> Parts, IReadOnlyList<Triangle> Original, IReadOnlyList<Triangle> FilledPreview, IReadOnlyList<EnvelopeOpening> Openings, IReadOnlyList<ExteriorIssue> Issues, IReadOnlyList<FilledRegion> FilledRegions, double PitchMm, long GridCells, int FilledCells, double MaximumDeviationMm, Point3 OriginMm);

/// <summary>
/// Thrown when automatic gap filling would exceed the configured maximum. The
/// user must increase the pitch and re-preview.
/// </summary>
public sealed class ExteriorResolutionException(long cells, double suggestedPitch) : Exception($"Resolving this exterior would require at least {cells} grid voxels. Increase the pitch to at least {suggestedPitch:0.#} mm and preview again; this job cannot be printed unchanged without exceeding the configured grid bound.")
{
    /// <summary>With the pitch that was tried and, where set, a message that says what ran over.</summary>
    public ExteriorResolutionException(long cells, double pitch, double suggestedPitch, string? message)
        : this(cells, suggestedPitch) => detail = message;
    readonly string? detail;
    public override string Message => detail ?? base.Message;
    public long Cells { get; } = cells;
    public double SuggestedPitch { get; } = suggestedPitch;
}

public static class ExteriorGeometry
{
    public static Point3 Multiply(Point3 p, double t) => new(p.X * t, p.Y * t, p.Z * t);
    /// <summary>Reports an exception thrown while the exterior was exported, naming no element or cell.</summary>
    public static GeometryFailure Failure(Exception error) => new([], null, "Export", error.Message);
    public static IReadOnlyList<Triangle> Box(EnvelopeOpening o)
    {
        var c = new Point3[8];
        for (var d = 0; d < 2; d++)
        {
            for (var e = 0; e < 2; e++)
            {
                for (var f = 0; f < 2; f++)
                {
                    // Corner index is f + 2e + 4d. For example, 5 is right (f=1), bottom (e=0),
                    // inner (d=1). Corners with d=1 sit SealDepth behind the opening plane.
                    c[f + 2 * e + 4 * d] = o.Center + Multiply(o.Right, (f - 0.5) * o.Width) + Multiply(o.Up, (e - 0.5) * o.Height) - Multiply(o.Outward, d * o.SealDepth);
                }
            }
        }

        var faces = new int[][] { [0, 1, 3, 2], [4, 6, 7, 5], [0, 4, 5, 1], [2, 3, 7, 6], [0, 2, 6, 4], [1, 5, 7, 3] };
        // The box midpoint, used as the inside reference for orienting faces.
        var solid = o.Center - Multiply(o.Outward, o.SealDepth / 2);
        List<Triangle> output = [];
        foreach (var face in faces)
        {
            // Each quad is split along its 0–2 diagonal, giving 12 triangles per box.
            foreach (var candidate in (Triangle[])[new(c[face[0]], c[face[1]], c[face[2]]), new(c[face[0]], c[face[2]], c[face[3]])])
            {
                var normal = Point3.Cross(candidate.B - candidate.A, candidate.C - candidate.A);
                // Flips any triangle whose normal points toward the box center, so every face
                // winds outward. A zero-area triangle gives a dot of 0 and is emitted reversed.
                output.Add(EnvelopeOpening.Dot(normal, candidate.A - solid) > 0 ? candidate : new(candidate.A, candidate.C, candidate.B));
            }
        }

        return output;
    }
}
