/*
 * Checks and exports triangle meshes as binary STL files. BoundsOf finds the axis-aligned box
 * around the triangles, and Localize uses its minimum corner to move a part to the origin while
 * keeping that offset. Validate rejects meshes that don't form a closed, consistently oriented
 * surface with positive volume once coordinates are rounded to single precision. WriteStl calls
 * Validate first, so an invalid mesh throws before any byte reaches the stream.
 */
using System.Linq;
namespace SolraZo.Core;

public static class PrintMesh
{
    public static Bounds BoundsOf(IEnumerable<Triangle> triangles)
    {
        // The limits start at opposite infinities so the first vertex sets every min and max.
        double minX = double.PositiveInfinity, minY = minX, minZ = minX, maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
        void Add(Point3 p) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z); }
        bool any = false;
        foreach (var t in triangles) { any = true; Add(t.A); Add(t.B); Add(t.C); }
        // An empty input would otherwise return an inverted box built from the infinite starting
        // values.
        if (!any) throw new ArgumentException("No triangles to export.");
        return new Bounds(minX, minY, minZ, maxX, maxY, maxZ);
    }

    public static PrintPart Localize(string id, int cell, IReadOnlyList<Triangle> assembled, IReadOnlyList<long> sourceIds)
    {
        var b = BoundsOf(assembled);
        // Subtracting the minimum corner puts every vertex at zero or above, and the part keeps
        // the offset so it can be placed back.
        var offset = new Point3(b.MinX, b.MinY, b.MinZ);
        return new PrintPart(id, cell, offset, assembled.Select(t => new Triangle(t.A - offset, t.B - offset, t.C - offset)).ToArray(), sourceIds);
    }

    public static void Validate(IReadOnlyList<Triangle> triangles)
    {
        if (triangles.Count == 0) throw new ArgumentException("Empty mesh.");
        // Vertices are keyed by their float-rounded coordinates, so points that are equal once
        // written to STL share one index.
        var vertices = new Dictionary<(float x, float y, float z), int>();
        var edges = new Dictionary<(int A, int B), (int Count, int Direction)>();
        int Vertex(Point3 p)
        {
            var key = ((float)p.X, (float)p.Y, (float)p.Z);
            if (!float.IsFinite(key.Item1) || !float.IsFinite(key.Item2) || !float.IsFinite(key.Item3))
                throw new ArgumentException("STL coordinate is outside the supported numeric range.");
            if (!vertices.TryGetValue(key, out int i)) vertices.Add(key, i = vertices.Count);
            return i;
        }
        void Edge(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            // Direction adds +1 when the edge runs from the lower index to the higher and -1
            // otherwise. With neighbours (0,1,2) and (1,0,3), edge 0–1 ends with Count 2 and
            // Direction 0.
            edges.TryGetValue(key, out var e); edges[key] = (e.Count + 1, e.Direction + (a < b ? 1 : -1));
        }
        var volume = 0.0;
        foreach (var t in triangles)
        {
            int ia = Vertex(t.A), ib = Vertex(t.B), ic = Vertex(t.C);
            // F rounds to float, so a triangle that only collapses after STL rounding is caught
            // here.
            if (ia == ib || ib == ic || ic == ia || Point3.Cross(F(t.B) - F(t.A), F(t.C) - F(t.A)).Length == 0)
                throw new ArgumentException("A triangle collapses at STL precision. Change scale or simplify the source geometry.");
            Edge(ia, ib); Edge(ib, ic); Edge(ic, ia);
            // Each triangle adds the signed volume of the tetrahedron it forms with the origin.
            // For outward-facing triangles the total is positive.
            var cp = Point3.Cross(t.B, t.C);
            volume += (t.A.X * cp.X + t.A.Y * cp.Y + t.A.Z * cp.Z) / 6.0;
        }
        if (!double.IsFinite(volume) || volume <= 0) throw new ArgumentException("Mesh has zero volume or inward-facing surfaces. Export stopped.");
        // A closed, consistently oriented surface uses each edge exactly twice, once in each
        // direction.
        if (edges.Values.Any(e => e.Count != 2 || e.Direction != 0))
            throw new ArgumentException("Mesh has an open, non-manifold, or inconsistently oriented edge. Export stopped; inspect the source geometry.");
        static Point3 F(Point3 p) => new((float)p.X, (float)p.Y, (float)p.Z);
    }

    public static void WriteStl(Stream stream, IReadOnlyList<Triangle> triangles)
    {
        Validate(triangles);
        // The writer leaves the caller's stream open when it is disposed.
        using var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);
        byte[] header = new byte[80];
        System.Text.Encoding.ASCII.GetBytes("SolraZo | coordinates in millimeters | import at 100%").CopyTo(header, 0);
        w.Write(header);
        w.Write((uint)triangles.Count);
        void Point(Point3 p) { w.Write((float)p.X); w.Write((float)p.Y); w.Write((float)p.Z); }
        foreach (var t in triangles)
        {
            // The facet normal is the unit cross product, so its direction follows the triangle's
            // winding order.
            var n = Point3.Cross(t.B - t.A, t.C - t.A); double len = n.Length;
            Point(new Point3(n.X / len, n.Y / len, n.Z / len)); Point(t.A); Point(t.B); Point(t.C); w.Write((ushort)0);
        }
    }
}
