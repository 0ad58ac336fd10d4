/*
 * Builds a triangle surface between solid and empty samples of an ExteriorGrid by marching
 * tetrahedra, splits a mesh into vertex-connected print parts, and answers nearest-surface
 * distance queries. Extract walks cubes in 16×16×16 tiles grouped into 16-layer slabs. When
 * compact is set, each tile, each slab and the accumulated mesh pass through
 * ExteriorPlanarReduction.Reduce. The triangle limit is checked after every slab. SurfaceDistance
 * builds a median-split box tree once in its constructor and prunes whole boxes during each query.
 */
namespace SolraZo.Core;

public static class ExteriorSurface
{
    /// <summary>
    /// Corner offsets of a cube, indexed so bit 0 is X, bit 1 is Y and bit 2 is Z; index 5 is
    /// (1,0,1).
    /// </summary>
    static readonly (int X, int Y, int Z)[] Corners =
    {
        (0, 0, 0), (1, 0, 0), (0, 1, 0), (1, 1, 0),
        (0, 0, 1), (1, 0, 1), (0, 1, 1), (1, 1, 1)
    };

    /// <summary>
    /// Six tetrahedra that fill the cube, all sharing the diagonal from corner 0 to corner 7, so
    /// every cube is split the same way.
    /// </summary>
    static readonly int[][] Tets =
    {
        new[] { 0, 1, 3, 7 },
        new[] { 0, 3, 2, 7 },
        new[] { 0, 2, 6, 7 },
        new[] { 0, 6, 4, 7 },
        new[] { 0, 4, 5, 7 },
        new[] { 0, 5, 1, 7 }
    };

    public static List<Triangle> Extract(
        ExteriorGrid g,
        Func<byte, bool> solid,
        Action<string> progress,
        CancellationToken cancel,
        int maxTriangles = 2_000_000,
        bool compact = true,
        bool reviewResolution = false)
    {
        // These buffers are reused for every cube and tetrahedron; only the first ni or no entries
        // of inside and outside are valid.
        var mesh = new List<Triangle>();
        var occupied = new bool[8];
        var inside = new int[4];
        var outside = new int[4];
        // A cube joins samples z and z+1, so cube origins stop at Z-2, and each slab covers up to
        // 16 of them.
        for (var oz = 0; oz < g.Z - 1; oz += 16)
        {
            cancel.ThrowIfCancellationRequested();
            progress($"Extracting exterior surface {oz + 1}/{g.Z - 1}");
            var slab = new List<Triangle>();
            for (var oy = 0; oy < g.Y - 1; oy += 16)
            for (var ox = 0; ox < g.X - 1; ox += 16)
            {
                cancel.ThrowIfCancellationRequested();
                var tile = new List<Triangle>();
                for (var z = oz; z < Math.Min(oz + 16, g.Z - 1); z++)
                for (var y = oy; y < Math.Min(oy + 16, g.Y - 1); y++)
                for (var x = ox; x < Math.Min(ox + 16, g.X - 1); x++)
                {
                    var occupiedCount = 0;
                    for (var i = 0; i < 8; i++)
                    {
                        var c = Corners[i];
                        occupied[i] = solid(g.Get(x + c.X, y + c.Y, z + c.Z));
                        if (occupied[i]) occupiedCount++;
                    }

                    // A cube that is all solid or all empty has no crossing and adds nothing.
                    if (occupiedCount is 0 or 8) continue;
                    // Returns the midpoint of corners a and i in world units, with samples at cell
                    // centres; for x=3 and corners 0 and 1 the X is Origin.X + (3 + 0.5 + 0.5)·H =
                    // Origin.X + 4H.
                    Point3 P(int a, int i)
                    {
                        var p = Corners[a];
                        var q = Corners[i];
                        return g.Origin + new Point3(
                            (x + 0.5 + (p.X + q.X) * .5) * g.H,
                            (y + 0.5 + (p.Y + q.Y) * .5) * g.H,
                            (z + 0.5 + (p.Z + q.Z) * .5) * g.H);
                    }
                    foreach (var tet in Tets)
                    {
                        var ni = 0;
                        var no = 0;
                        foreach (var v in tet)
                        {
                            if (occupied[v]) inside[ni++] = v;
                            else outside[no++] = v;
                        }

                        // A tetrahedron entirely on one side yields no surface.
                        if (ni == 0 || ni == 4) continue;
                        // Points from a solid corner to an empty one, so kept triangles face out
                        // of the solid.
                        var direction = new Point3(
                            Corners[outside[0]].X - Corners[inside[0]].X,
                            Corners[outside[0]].Y - Corners[inside[0]].Y,
                            Corners[outside[0]].Z - Corners[inside[0]].Z);
                        // Keeps the winding when the cross-product normal agrees with direction,
                        // and swaps q and r otherwise.
                        void Add(Point3 p, Point3 q, Point3 r)
                        {
                            var norm = Point3.Cross(q - p, r - p);
                            tile.Add(EnvelopeOpening.Dot(norm, direction) > 0 ? new Triangle(p, q, r) : new Triangle(p, r, q));
                        }
                        // One solid corner: one triangle cuts its three edges to the empty
                        // corners.
                        if (ni == 1)
                        {
                            Add(P(inside[0], outside[0]), P(inside[0], outside[1]), P(inside[0], outside[2]));
                        }
                        else if (ni == 3)
                        {
                            // One empty corner: one triangle cuts its three edges to the solid
                            // corners.
                            Add(P(outside[0], inside[0]), P(outside[0], inside[1]), P(outside[0], inside[2]));
                        }
                        else
                        {
                            // Two against two: A, B, C, D go in order around a quad, which is
                            // split along A–C.
                            var A = P(inside[0], outside[0]);
                            var B = P(inside[0], outside[1]);
                            var C = P(inside[1], outside[1]);
                            var D = P(inside[1], outside[0]);
                            Add(A, B, C);
                            Add(A, C, D);
                        }
                    }
                }

                var reduced = compact
                    ? ExteriorPlanarReduction.Reduce(tile, g, cancel)
                    : tile;
                slab.AddRange(reduced);
            }

            if (compact)
            {
                // Reducing the slab and then the whole mesh again lets triangles merge across tile
                // and slab borders, and it keeps the count low before the limit check.
                slab = ExteriorPlanarReduction.Reduce(slab, g, cancel);
                mesh.AddRange(slab);
                mesh = ExteriorPlanarReduction.Reduce(mesh, g, cancel);
            }
            else
            {
                mesh.AddRange(slab);
            }

            // The limit is only checked per slab, so one slab can take the count past maxTriangles
            // before this throws.
            if (mesh.Count > maxTriangles)
            {
                if (reviewResolution)
                {
                    // Reports the cell count, the current pitch and a pitch 1.25 times coarser.
                    throw new ExteriorResolutionException(
                        g.Cells.Length,
                        g.H,
                        g.H * 1.25,
                        $"The filled surface exceeded the {maxTriangles:N0}-triangle limit at {g.H:g4} mm pitch before extraction finished. A coarser pitch may reduce detail and may require another retry. Geometry and closure approvals must be reviewed again.");
                }
                throw new ExportBudgetException("triangle", new(0, mesh.Count));
            }
        }

        return mesh;
    }

    public static List<PrintPart> Components(
        IReadOnlyList<Triangle> mesh,
        long[] ids,
        CancellationToken cancel)
    {
        // Union-find over triangle indices; each triangle starts as its own root.
        var parents = Enumerable.Range(0, mesh.Count).ToArray();

        // Path halving points each visited entry at its grandparent, which shortens later lookups.
        int Root(int a)
        {
            while (parents[a] != a)
            {
                parents[a] = parents[parents[a]];
                a = parents[a];
            }

            return a;
        }

        // Maps each exact vertex position to the first triangle seen with it; later triangles at
        // that position are joined to its set, so triangles touching at only one vertex end up in
        // one part.
        var seen = new Dictionary<Point3, int>();
        for (var i = 0; i < mesh.Count; i++)
        {
            if (i % 16384 == 0) cancel.ThrowIfCancellationRequested();
            foreach (var p in new[] { mesh[i].A, mesh[i].B, mesh[i].C })
            {
                if (seen.TryGetValue(p, out var other))
                    parents[Root(i)] = Root(other);
                else
                    seen[p] = i;
            }
        }

        var groups = new Dictionary<int, List<Triangle>>();
        for (var i = 0; i < mesh.Count; i++)
        {
            var root = Root(i);
            if (!groups.TryGetValue(root, out var values))
                groups[root] = values = [];
            values.Add(mesh[i]);
        }

        // Groups are counted only after every union is done, so the budget sees the final part
        // count.
        ExportBudget.Check(groups.Count, mesh.Count);
        var parts = new List<PrintPart>();
        foreach (var values in groups.Values)
        {
            cancel.ThrowIfCancellationRequested();
            PrintMesh.Validate(values);
            // Parts are named P0001, P0002 and so on, in the order the groups are enumerated.
            parts.Add(PrintMesh.Localize($"P{parts.Count + 1:D4}", 1, values, ids));
        }

        return parts;
    }
}

/// <summary>Exact triangle distance accelerated by deterministic index partitions.</summary>
public sealed class SurfaceDistance
{
    readonly Node root;

    public SurfaceDistance(IEnumerable<Triangle> triangles) => root = Build(triangles.ToArray());

    /// <summary>
    /// Sorts faces in place; the constructor and each recursive call pass a new array.
    /// </summary>
    static Node Build(Triangle[] faces)
    {
        var b = PrintMesh.BoundsOf(faces);
        // Nodes with 16 or fewer faces become leaves; inner nodes have both children and null
        // Faces.
        if (faces.Length <= 16) return new(b, null, null, faces);
        // Splits on the axis with the largest Bounds component; ties go to X, then Y.
        var axis = b.X >= b.Y && b.X >= b.Z ? 0 : b.Y >= b.Z ? 1 : 2;
        // The sum of the three coordinates is three times the centroid, which sorts the same.
        double Centroid(Triangle t) => axis switch
        {
            0 => t.A.X + t.B.X + t.C.X,
            1 => t.A.Y + t.B.Y + t.C.Y,
            _ => t.A.Z + t.B.Z + t.C.Z
        };
        Array.Sort(faces, (a, c) => Centroid(a).CompareTo(Centroid(c)));
        // For 17 faces the left child gets 8 and the right gets 9.
        var mid = faces.Length / 2;
        return new(b, Build(faces.AsSpan(0, mid).ToArray()), Build(faces.AsSpan(mid).ToArray()), null);
    }

    public double Distance(Point3 p, double limit = double.PositiveInfinity)
    {
        // Squared distances are compared throughout; if nothing is nearer than limit, the result
        // is limit itself.
        var best = limit * limit;
        double Bound(Bounds b)
        {
            // Per-axis gap from p to the box, zero when inside; for MinX 0, MaxX 10 and p.X = -3
            // the gap is 3, and for p.X = 5 it is 0.
            var dx = Math.Max(b.MinX - p.X, Math.Max(0, p.X - b.MaxX));
            var dy = Math.Max(b.MinY - p.Y, Math.Max(0, p.Y - b.MaxY));
            var dz = Math.Max(b.MinZ - p.Z, Math.Max(0, p.Z - b.MaxZ));
            return dx * dx + dy * dy + dz * dz;
        }

        void Visit(Node n)
        {
            // No face in a box can be nearer than the box itself, so this whole subtree is
            // skipped.
            if (Bound(n.B) > best) return;
            if (n.Faces is { } faces)
            {
                foreach (var t in faces)
                    best = Math.Min(best, SquaredDistance(p, t));
                return;
            }

            var first = n.Left!;
            var second = n.Right!;
            // The nearer child goes first so best shrinks early and the farther child is more
            // likely to be pruned.
            if (Bound(first.B) > Bound(second.B))
                (first, second) = (second, first);
            Visit(first);
            Visit(second);
        }

        Visit(root);
        return Math.Sqrt(best);
    }

    static double SquaredDistance(Point3 p, Triangle t)
    {
        // Ericson's closest point on a closed triangle.
        static double LengthSquared(Point3 s) => Dot(s, s);
        var ab = t.B - t.A;
        var ac = t.C - t.A;
        var ap = p - t.A;
        var d1 = Dot(ab, ap);
        var d2 = Dot(ac, ap);
        // p lies behind A along both edges, so A is the closest point.
        if (d1 <= 0 && d2 <= 0) return LengthSquared(ap);
        var bp = p - t.B;
        var d3 = Dot(ab, bp);
        var d4 = Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return LengthSquared(bp);
        var vc = d1 * d4 - d3 * d2;
        // The closest point lies on edge AB, at fraction d1/(d1-d3) from A.
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
            return LengthSquared(p - (t.A + ExteriorGeometry.Multiply(ab, d1 / (d1 - d3))));
        var cp = p - t.C;
        var d5 = Dot(ab, cp);
        var d6 = Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return LengthSquared(cp);
        var vb = d5 * d2 - d1 * d6;
        // The closest point lies on edge AC.
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
            return LengthSquared(p - (t.A + ExteriorGeometry.Multiply(ac, d2 / (d2 - d6))));
        var va = d3 * d6 - d5 * d4;
        // The closest point lies on edge BC.
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            return LengthSquared(p - (t.B + ExteriorGeometry.Multiply(t.C - t.B, (d4 - d3) / (d4 - d3 + d5 - d6))));
        // Otherwise p projects inside the triangle, and v and w are the barycentric weights of B
        // and C.
        var denominator = 1 / (va + vb + vc);
        var v = vb * denominator;
        var w = vc * denominator;
        return LengthSquared(p - (t.A + ExteriorGeometry.Multiply(ab, v) + ExteriorGeometry.Multiply(ac, w)));
    }

    internal static double Dot(Point3 a, Point3 b) => EnvelopeOpening.Dot(a, b);

    sealed record Node(Bounds B, Node? Left, Node? Right, Triangle[]? Faces);
}
