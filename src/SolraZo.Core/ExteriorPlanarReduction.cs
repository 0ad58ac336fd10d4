/*
 * Retriangulates a triangle mesh plane by plane so that it uses fewer triangles. Reduce snaps each
 * vertex to a lattice of half grid cells and groups faces by their exact integer plane. Within a
 * group, faces that share an edge in opposite directions are joined into patches. AttemptExact
 * traces each patch's boundary loops, then either fans a convex patch from one of its own vertices
 * or bridges holes into the outer loop and ear-clips the result through EarClip. All geometry
 * tests use integer lattice coordinates through Turn, and any patch that cannot be handled or
 * would not shrink is kept as it was.
 */
namespace SolraZo.Core;

internal static class ExteriorPlanarReduction
{
    /// <summary>
    /// Vertex position in half-cell units from the grid origin, as built by L inside Reduce.
    /// </summary>
    private readonly record struct Lattice(long X, long Y, long Z);

    /// <summary>
    /// Plane key made of the integer normal reduced by the gcd of its components and D, the normal
    /// dotted with a vertex. Coplanar faces with the same winding share a key, and opposite
    /// windings give different keys.
    /// </summary>
    private readonly record struct Plane(long X, long Y, long Z, long D);

    internal static List<Triangle> Reduce(List<Triangle> faces, ExteriorGrid grid, CancellationToken cancel = default)
    {
        // Snaps a point to the lattice by scaling its offset from the origin by 2/H and rounding,
        // so with H = 0.5 an offset of 0.25 becomes 1.
        Lattice L(Point3 p) =>
            new(
                (long)Math.Round((p.X - grid.Origin.X) * 2d / grid.H),
                (long)Math.Round((p.Y - grid.Origin.Y) * 2d / grid.H),
                (long)Math.Round((p.Z - grid.Origin.Z) * 2d / grid.H)
            );
        // True only when each scaled coordinate is within 1e-7 of its rounded value; a face with
        // any off-lattice vertex is never merged.
        bool OnLattice(Point3 p) =>
            Math.Abs((p.X - grid.Origin.X) * 2d / grid.H - L(p).X) < 1e-7
            && Math.Abs((p.Y - grid.Origin.Y) * 2d / grid.H - L(p).Y) < 1e-7
            && Math.Abs((p.Z - grid.Origin.Z) * 2d / grid.H - L(p).Z) < 1e-7;
        // Returns the grouping key for a face, or null for a face that is off the lattice or
        // degenerate.
        Plane? Normal(Triangle t)
        {
            cancel.ThrowIfCancellationRequested();
            if (!OnLattice(t.A) || !OnLattice(t.B) || !OnLattice(t.C))
                return null;
            var a = L(t.A);
            var b = L(t.B);
            var c = L(t.C);
            var ux = b.X - a.X;
            var uy = b.Y - a.Y;
            var uz = b.Z - a.Z;
            var vx = c.X - a.X;
            var vy = c.Y - a.Y;
            var vz = c.Z - a.Z;
            // Cross product of the two edge vectors, so its direction follows the winding A, B, C.
            var x = uy * vz - uz * vy;
            var y = uz * vx - ux * vz;
            var z = ux * vy - uy * vx;
            // All three components are zero only for collinear or repeated vertices, and Gcd(0, 0)
            // is 0, so such faces get no plane.
            long g = Gcd(Gcd(x, y), z);
            if (g == 0)
                return null;
            // Dividing by g gives each plane a single key: (2, 4, 6) and (1, 2, 3) both become (1,
            // 2, 3). Because x, y and z are multiples of g, D divides exactly.
            return new Plane(x / g, y / g, z / g, (x * a.X + y * a.Y + z * a.Z) / g);
        }
        // Tries to rebuild one edge-connected coplanar patch with fewer triangles, and returns
        // null to keep the patch as it is.
        List<Triangle> AttemptExact(List<Triangle> original, Plane normal)
        {
            cancel.ThrowIfCancellationRequested();
            // Patches of fewer than eight triangles are left alone.
            if (original.Count < 8)
                return null;
            // Each directed edge cancels its reverse, so interior edges vanish and only boundary
            // edges remain. A directed edge seen twice aborts the attempt.
            var edges = new HashSet<(Point3, Point3)>();
            foreach (var t in original)
            foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                if (!edges.Remove((e.Item2, e.Item1)) && !edges.Add(e))
                    return null;
            }
            // At most one outgoing and one incoming boundary edge is allowed per vertex; the loop
            // tracing below catches a vertex with no successor.
            var next = new Dictionary<Point3, Point3>();
            var seenTargets = new HashSet<Point3>();
            foreach (var (a, b) in edges)
                if (!next.TryAdd(a, b) || !seenTargets.Add(b))
                    return null;
            // A single loop of n boundary edges ear-clips to n - 2 triangles. With 10 edges and 8
            // faces, for example, 8 >= 8, so there is nothing to gain.
            if (edges.Count < 3 || edges.Count - 2 >= original.Count)
                return null;
            var loops = new List<List<Point3>>();
            var unseen = new HashSet<Point3>(next.Keys);
            // Follows next from an unvisited vertex until the walk returns to the start, capping
            // it at the number of boundary edges.
            while (unseen.Count > 0)
            {
                var starter = unseen.First();
                var at = starter;
                var one = new List<Point3>();
                do
                {
                    one.Add(at);
                    unseen.Remove(at);
                    if (!next.TryGetValue(at, out at))
                        return null;
                } while (at != starter && one.Count <= edges.Count);
                if (at != starter)
                    return null;
                loops.Add(one);
            }
            // Twice the loop's area scaled by the normal's length, summed as a fan of Turn values
            // from the first vertex. Its sign gives the winding relative to the plane.
            long Area(List<Point3> l)
            {
                long s = 0;
                var o = L(l[0]);
                for (int i = 1; i < l.Count - 1; i++)
                    s += Turn(o, L(l[i]), L(l[i + 1]), normal);
                return s;
            }
            // Loops that run counter-clockwise about the normal, matching the faces' winding,
            // bound the patch; clockwise loops are holes.
            bool Outer(List<Point3> l) => Area(l) > 0;
            bool Hole(List<Point3> l) => Area(l) < 0;
            if (loops.Count == 1)
            {
                var ring = loops[0];
                var keys = ring.Select(L).ToArray();
                bool convex = true;
                // The ring counts as convex when no three consecutive vertices turn clockwise, so
                // collinear boundary vertices are allowed.
                for (int i = 0; i < ring.Count; i++)
                    if (Turn(keys[i], keys[(i + 1) % ring.Count], keys[(i + 2) % ring.Count], normal) < 0)
                    {
                        convex = false;
                        break;
                    }
                if (convex)
                {
                    // Centroid of the ring, used only to order the candidate hub vertices by
                    // distance.
                    var centre = new Point3(
                        ring.Average(p => p.X),
                        ring.Average(p => p.Y),
                        ring.Average(p => p.Z)
                    );
                    double Distance(Point3 p) => (p - centre).Length;
                    Point3? hub = null;
                    // Checks the 64 patch vertices nearest the centroid for one that lies strictly
                    // left of every boundary edge, that is strictly inside the ring. Fanning from
                    // such a vertex adds no new vertex.
                    foreach (var apex in original
                        .SelectMany(t => new[] { t.A, t.B, t.C })
                        .Distinct()
                        .OrderBy(Distance)
                        .Take(64))
                    {
                        cancel.ThrowIfCancellationRequested();
                        var k = L(apex);
                        if (Enumerable.Range(0, keys.Length).All(i => Turn(keys[i], keys[(i + 1) % keys.Length], k, normal) > 0))
                        {
                            hub = apex;
                            break;
                        }
                    }
                    // If no interior vertex is found, ear clipping handles the convex ring
                    // instead.
                    if (hub is not { } centrePoint)
                        return EarClip(ring, keys, normal, original.Count);
                    var fan = new List<Triangle>();
                    for (int i = 0; i < ring.Count; i++)
                        fan.Add(new Triangle(centrePoint, ring[i], ring[(i + 1) % ring.Count]));
                    // The fan uses one triangle per ring vertex, which may not beat the original
                    // count; ear clipping still needs two fewer.
                    if (fan.Count >= original.Count)
                        return EarClip(ring, keys, normal, original.Count);
                    return fan;
                }
                return EarClip(ring, keys, normal, original.Count);
            }
            // More than one loop is handled only as exactly one outer loop with at least one hole.
            var outer = loops.FirstOrDefault(Outer);
            var holes = loops.Where(Hole).ToList();
            if (outer == null || holes.Count == 0 || loops.Count(Outer) != 1)
                return null;
            // Every loop edge is a constraint that no bridge may cross. Bridges are added to the
            // list as they are made, so later holes avoid them too.
            var constraints = new List<(Lattice From, Lattice To)>();
            foreach (var l in loops)
                for (int i = 0; i < l.Count; i++)
                    constraints.Add((L(l[i]), L(l[(i + 1) % l.Count])));

            var ring2 = new List<Point3>(outer);
            foreach (var hole in holes)
            {
                cancel.ThrowIfCancellationRequested();
                var one = hole.Select(L).ToArray();
                // Starts the bridge search at the hole vertex with the largest X, or with the
                // largest Y when the normal's X part exceeds its Y part.
                int pick = 0;
                long choose = long.MinValue;
                for (int i = 0; i < hole.Count; i++)
                {
                    long h = Math.Abs(normal.X) <= Math.Abs(normal.Y)
                        ? one[i].X
                        : one[i].Y;
                    if (h > choose)
                    {
                        choose = h;
                        pick = i;
                    }
                }
                int bestRing = -1, bestHole = -1;
                // Tries up to four hole vertices starting from the pick, and for each one the 64
                // ring vertices nearest by squared lattice distance.
                for (int attempt = 0; attempt < Math.Min(4, hole.Count); attempt++)
                {
                    int hi = (pick + attempt) % hole.Count;
                    var hp = L(hole[(hi + hole.Count - 1) % hole.Count]);
                    var h = L(hole[hi]);
                    var hn = L(hole[(hi + 1) % hole.Count]);
                    var candidates = new List<(int Index, long Length)>();
                    for (int j = 0; j < ring2.Count; j++)
                    {
                        var r = L(ring2[j]);
                        long dx = h.X - r.X, dy = h.Y - r.Y, dz = h.Z - r.Z;
                        candidates.Add((j, dx * dx + dy * dy + dz * dz));
                    }
                    candidates.Sort((a, b) => a.Length.CompareTo(b.Length));
                    int tries = Math.Min(64, candidates.Count);
                    for (int k = 0; k < tries; k++)
                    {
                        int i = candidates[k].Index;
                        var rp = L(ring2[(i + ring2.Count - 1) % ring2.Count]);
                        var r = L(ring2[i]);
                        var rn = L(ring2[(i + 1) % ring2.Count]);
                        // A bridge must leave both of its ends into the region between the loops
                        // and must cross no constraint edge that does not share an end with it.
                        if (!PointsIntoInterior(hp, h, hn, r, normal) || !PointsIntoInterior(rp, r, rn, h, normal))
                            continue;
                        bool blocked = false;
                        foreach (var c in constraints)
                            if (c.From != h && c.To != h && c.From != r && c.To != r && SegmentsIntersect(h, r, c.From, c.To, normal))
                            {
                                blocked = true;
                                break;
                            }
                        if (blocked)
                            continue;
                        bestRing = i;
                        bestHole = hi;
                        break;
                    }
                    if (bestRing >= 0)
                        break;
                }
                if (bestRing < 0)
                    return null;
                var source = L(hole[bestHole]);
                var target = L(ring2[bestRing]);
                constraints.Add((source, target));
                constraints.Add((target, source));
                // Splices the hole into the ring through a doubled bridge: the ring up to the
                // target, the whole hole from the source, the source and target again, then the
                // rest of the ring. A ring of 4 and a hole of 3 give 9 vertices.
                var merged = new List<Point3>();
                for (int i = 0; i <= bestRing; i++)
                    merged.Add(ring2[i]);
                for (int i = 0; i < hole.Count; i++)
                    merged.Add(hole[(bestHole + i) % hole.Count]);
                merged.Add(hole[bestHole]);
                merged.Add(ring2[bestRing]);
                for (int i = bestRing + 1; i < ring2.Count; i++)
                    merged.Add(ring2[i]);
                ring2 = merged;
            }
            var keys2 = ring2.Select(L).ToArray();
            return EarClip(ring2, keys2, normal, original.Count);
        }
        // Ear-clips a loop wound counter-clockwise about the normal. It returns null if it stalls,
        // exceeds its work budget, or would not use fewer than originalCount triangles.
        List<Triangle> EarClip(List<Point3> loop, Lattice[] keys, Plane normal, int originalCount)
        {
            var remaining = Enumerable.Range(0, loop.Count).ToList();
            var triangles = new List<Triangle>();
            long work = 0;
            while (remaining.Count > 3)
            {
                cancel.ThrowIfCancellationRequested();
                bool clipped = false;
                for (int e = 0; e < remaining.Count; e++)
                {
                    int previous = remaining[(e + remaining.Count - 1) % remaining.Count];
                    int current = remaining[e];
                    int following = remaining[(e + 1) % remaining.Count];
                    var a = keys[previous];
                    var b = keys[current];
                    var c = keys[following];
                    // Only strictly convex corners can be ears.
                    if (Turn(a, b, c, normal) <= 0)
                        continue;
                    long minX = Math.Min(a.X, Math.Min(b.X, c.X));
                    long maxX = Math.Max(a.X, Math.Max(b.X, c.X));
                    long minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                    long maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                    long minZ = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                    long maxZ = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                    bool blocked = false;
                    foreach (int w in remaining)
                    {
                        // Caps the total number of containment tests at two million across the
                        // whole clip, so a large loop gives up instead of running long.
                        if (++work > 2000000)
                            return null;
                        if (work % 16384 == 0)
                            cancel.ThrowIfCancellationRequested();
                        if (w == previous || w == current || w == following)
                            continue;
                        var x = keys[w];
                        // Lattice equality skips copies of the ear's own corners, such as the
                        // doubled bridge vertices. Any other vertex inside or on the ear, checked
                        // first by bounding box and then by three turns, blocks the ear.
                        if (x != a && x != b && x != c
                            && x.X >= minX && x.X <= maxX
                            && x.Y >= minY && x.Y <= maxY
                            && x.Z >= minZ && x.Z <= maxZ
                            && Turn(a, b, x, normal) >= 0
                            && Turn(b, c, x, normal) >= 0
                            && Turn(c, a, x, normal) >= 0)
                        {
                            blocked = true;
                            break;
                        }
                    }
                    if (blocked)
                        continue;
                    triangles.Add(new Triangle(loop[previous], loop[current], loop[following]));
                    remaining.RemoveAt(e);
                    clipped = true;
                    break;
                }
                if (!clipped)
                    return null;
            }
            // The last three vertices must still form a counter-clockwise triangle, so a flat
            // remainder fails.
            if (Turn(keys[remaining[0]], keys[remaining[1]], keys[remaining[2]], normal) <= 0)
                return null;
            triangles.Add(new Triangle(loop[remaining[0]], loop[remaining[1]], loop[remaining[2]]));
            if (triangles.Count >= originalCount)
                return null;
            return triangles;
        }
        // Triple product (b - a) x (c - a) · n. Because all points lie in the plane, it is
        // positive when a, b, c turn counter-clockwise seen with n toward the viewer, and zero
        // when they are collinear.
        static long Turn(Lattice a, Lattice b, Lattice c, Plane n)
        {
            long ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            long vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            return (uy * vz - uz * vy) * n.X + (uz * vx - ux * vz) * n.Y + (ux * vy - uy * vx) * n.Z;
        }
        // True for a proper crossing of ab and cd, or when an endpoint of one segment lies on the
        // other.
        static bool SegmentsIntersect(Lattice a, Lattice b, Lattice c, Lattice d, Plane n)
        {
            // A bounding-box test, which is valid only after a zero Turn has shown r to be
            // collinear with pq.
            bool OnSegment(Lattice p, Lattice q, Lattice r) =>
                Math.Min(p.X, q.X) <= r.X && r.X <= Math.Max(p.X, q.X)
                && Math.Min(p.Y, q.Y) <= r.Y && r.Y <= Math.Max(p.Y, q.Y)
                && Math.Min(p.Z, q.Z) <= r.Z && r.Z <= Math.Max(p.Z, q.Z);
            long d1 = Turn(a, b, c, n), d2 = Turn(a, b, d, n), d3 = Turn(c, d, a, n), d4 = Turn(c, d, b, n);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;
            return (d1 == 0 && OnSegment(a, b, c)) || (d2 == 0 && OnSegment(a, b, d)) || (d3 == 0 && OnSegment(c, d, a)) || (d4 == 0 && OnSegment(c, d, b));
        }
        // Whether target lies inside the interior angle at v of a counter-clockwise loop. A convex
        // corner needs the target left of both edges; a reflex or straight corner needs it left of
        // either edge.
        static bool PointsIntoInterior(Lattice prev, Lattice v, Lattice next, Lattice target, Plane n)
        {
            long a = Turn(prev, v, target, n), b = Turn(v, next, target, n), interior = Turn(prev, v, next, n);
            return interior > 0 ? a > 0 && b > 0 : a > 0 || b > 0;
        }

        var result = new List<Triangle>();
        // Faces with no plane key fall into the null group and pass through unchanged. The output
        // follows group order, not input order.
        foreach (var group in faces.GroupBy(Normal))
        {
            cancel.ThrowIfCancellationRequested();
            var all = group.ToList();
            if (group.Key is not { } plane)
            {
                result.AddRange(all);
                continue;
            }
            // Union-find over the group's faces, with path halving in Find.
            var parents = Enumerable.Range(0, all.Count).ToArray();
            int Find(int i)
            {
                for (; parents[i] != i; i = parents[i])
                    parents[i] = parents[parents[i]];
                return i;
            }
            var owners = new Dictionary<(Point3, Point3), int>();
            for (int i = 0; i < all.Count; i++)
            {
                if (i % 16384 == 0)
                    cancel.ThrowIfCancellationRequested();
                foreach (var e in new[] { (all[i].A, all[i].B), (all[i].B, all[i].C), (all[i].C, all[i].A) })
                {
                    // Faces that meet along an edge in opposite directions join one patch. owners
                    // keeps the last face seen for each directed edge.
                    if (owners.TryGetValue((e.Item2, e.Item1), out var owner))
                        parents[Find(i)] = Find(owner);
                    owners[e] = i;
                }
            }
            foreach (var component in Enumerable.Range(0, all.Count).GroupBy(Find))
            {
                var part = component.Select(i => all[i]).ToList();
                cancel.ThrowIfCancellationRequested();
                var reduced = AttemptExact(part, plane);
                // A null result keeps the patch's own triangles.
                result.AddRange(reduced ?? part);
            }
        }
        return result;
    }

    /// <summary>
    /// Euclid's algorithm on absolute values, so Gcd(-12, 18) is 6 and Gcd(0, 0) is 0.
    /// </summary>
    internal static long Gcd(long a, long b)
    {
        a = Math.Abs(a);
        b = Math.Abs(b);
        while (b != 0)
        {
            var c = b;
            b = a % b;
            a = c;
        }
        return a;
    }
}
