/*
 * Clips every triangle of a mesh to an axis-aligned box by passing it through six half-space clips
 * in turn, each taking the previous clip's output polygon, then fans the surviving convex polygon
 * back into triangles. Surviving polygons with at least two vertices on any box face plane are
 * also copied into a caps list returned through the out parameter, which can then be wrapped into
 * a closure proposal keyed "sectionbox:" plus the given key.
 */
namespace SolraZo.Core;

public static class SectionBoxClipping
{
    public static IReadOnlyList<Triangle> ClipTriangles(IReadOnlyList<Triangle> triangles, Bounds box, out IReadOnlyList<Triangle> cutCaps)
    {
        var clipped = new List<Triangle>();
        var caps = new List<Triangle>();

        foreach (var triangle in triangles)
        {
            var polygon = new List<Point3> { triangle.A, triangle.B, triangle.C };

            // X min/max
            polygon = ClipPolygonPlane(polygon, p => p.X - box.MinX, (p1, p2, t) => Interp(p1, p2, t));
            polygon = ClipPolygonPlane(polygon, p => box.MaxX - p.X, (p1, p2, t) => Interp(p1, p2, t));
            
            // Y min/max
            polygon = ClipPolygonPlane(polygon, p => p.Y - box.MinY, (p1, p2, t) => Interp(p1, p2, t));
            polygon = ClipPolygonPlane(polygon, p => box.MaxY - p.Y, (p1, p2, t) => Interp(p1, p2, t));
            
            // Z min/max
            polygon = ClipPolygonPlane(polygon, p => p.Z - box.MinZ, (p1, p2, t) => Interp(p1, p2, t));
            polygon = ClipPolygonPlane(polygon, p => box.MaxZ - p.Z, (p1, p2, t) => Interp(p1, p2, t));

            // Fewer than three points means the triangle lay wholly outside the box or collapsed
            // onto a face.
            if (polygon.Count >= 3)
            {
                var a = polygon[0];
                // Fan triangulation from the first vertex: an n-point polygon yields n-2
                // triangles, so a pentagon gives three.
                for (var i = 1; i < polygon.Count - 1; i++)
                {
                    clipped.Add(new Triangle(a, polygon[i], polygon[i + 1]));
                }
                
                // Did this polygon get clipped exactly at a boundary that creates a cap?
                var isBoundaryCap = polygon.Count(p => Math.Abs(p.X - box.MinX) < 0.0001 || Math.Abs(p.X - box.MaxX) < 0.0001 ||
                                                       Math.Abs(p.Y - box.MinY) < 0.0001 || Math.Abs(p.Y - box.MaxY) < 0.0001 ||
                                                       Math.Abs(p.Z - box.MinZ) < 0.0001 || Math.Abs(p.Z - box.MaxZ) < 0.0001) >= 2;
                // The two vertices need not lie on the same face, since each is tested against all
                // six planes separately.
                if (isBoundaryCap)
                {
                    for (var i = 1; i < polygon.Count - 1; i++)
                    {
                        caps.Add(new Triangle(a, polygon[i], polygon[i + 1]));
                    }
                }
            }
        }

        cutCaps = caps;
        return clipped;
    }

    private static Point3 Interp(Point3 a, Point3 b, double t) => new(
        a.X + (b.X - a.X) * t,
        a.Y + (b.Y - a.Y) * t,
        a.Z + (b.Z - a.Z) * t);

    private static List<Point3> ClipPolygonPlane(List<Point3> poly, Func<Point3, double> distanceFunc, Func<Point3, Point3, double, Point3> interpolate)
    {
        var result = new List<Point3>();
        // An earlier clip can leave nothing, and returning here avoids a modulo by zero below.
        if (poly.Count == 0)
        {
            return result;
        }

        for (var j = 0; j < poly.Count; j++)
        {
            var current = poly[j];
            var next = poly[(j + 1) % poly.Count];
            var dCurrent = distanceFunc(current);
            var dNext = distanceFunc(next);

            // Distance is positive inside, so a point exactly on the plane is kept.
            if (dCurrent >= 0) // Inside
            {
                result.Add(current);
                if (dNext < 0) // Leaving
                {
                    // The signs of dCurrent and dNext differ here, so the denominator is never
                    // zero; dCurrent 2 and dNext -6 give t 0.25, a quarter of the way along.
                    var t = dCurrent / (dCurrent - dNext);
                    result.Add(interpolate(current, next, t));
                }
            }
            else if (dNext >= 0) // Entering
            {
                // Only the crossing point is added; next itself is added on its own turn.
                var t = dCurrent / (dCurrent - dNext);
                result.Add(interpolate(current, next, t));
            }
        }
        return result;
    }

    public static ClosureProposal CreateSectionCutClosureProposal(string key, long[] elementIds, IReadOnlyList<Triangle> cutCapMesh)
    {
        return new ClosureProposal("sectionbox:" + key, elementIds, "Section-box cut: cap enclosure at 3D view section box plane to preserve interior enclosure.", cutCapMesh, cutCapMesh, true);
    }
}
