namespace SolraZo.Core;

/// <summary>
/// Mesh sanity checks for one massing mesh: counts, bounds, and — the part that
/// matters for printing — watertightness. A non-watertight or inverted mesh is a
/// massing client's fault, not the printer's, so finding out here beats finding
/// out on the print bed.
/// </summary>
public sealed record MeshCheck(
    int Triangles,
    int Vertices,
    int Shells,
    int OpenOrNonManifoldEdges,
    int DegenerateTriangles,
    bool FiniteCoordinates,
    double VolumeMm3,
    int InvertedShells,
    Bounds Bounds)
{
    /// <summary>
    /// An empty mesh is never watertight.
    /// </summary>
    public bool Watertight => OpenOrNonManifoldEdges == 0 && DegenerateTriangles == 0
        && FiniteCoordinates && InvertedShells == 0 && Triangles > 0;

    /// <summary>Watertightness is decided topologically on vertices welded by
    /// exact position, so coincident vertices count as one. The volume is summed
    /// per shell in double precision.</summary>
    public static MeshCheck Run(MassingMesh mesh, CancellationToken cancel = default)
    {
        var v = mesh.Vertices;
        var idx = mesh.Indices;
        int nTri = idx.Length / 3, nVert = v.Length / 3;

        // Pass 1 — bounds and finiteness.
        var finite = true;
        var min = double.PositiveInfinity;
        var mn1 = min; var mn2 = min;
        var mx = double.NegativeInfinity;
        var mx1 = mx; var mx2 = mx;
        for (int i = 0; i < nVert; i++)
        {
            float x = v[i * 3], y = v[i * 3 + 1], z = v[i * 3 + 2];
            // A non-finite vertex clears the flag and is left out of the bounds.
            if (float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z)) { }
            else { finite = false; continue; }
            min = Math.Min(min, x); mn1 = Math.Min(mn1, y); mn2 = Math.Min(mn2, z);
            mx = Math.Max(mx, x); mx1 = Math.Max(mx1, y); mx2 = Math.Max(mx2, z);
        }

        // Weld coincident vertices (the deliverable is an STL — no shared-vertex
        // claim is funnelled from the producer, so weld by position). Duplicate
        // positions collapse onto one representative id.
        var canon = new int[nVert];
        var seen = new Dictionary<(float, float, float), int>(nVert);
        for (int i = 0; i < nVert; i++)
        {
            var p = (v[i * 3], v[i * 3 + 1], v[i * 3 + 2]);
            // The first occurrence of a position becomes its representative, so canon[i] <= i and
            // a representative maps to itself. Keys match only on exactly equal floats.
            if (!seen.TryGetValue(p, out var c)) seen.Add(p, c = i);
            canon[i] = c;
        }

        // Pass 2 — degenerate triangles; edge/shell/inversion accounting on the
        // welded ids. Directed-edge sets: exactly-once per direction on every edge
        // is a closed consistently-oriented surface (the winding convention the
        // writers enforce). Edge keys are packed into sorted long arrays — no
        // Dictionary<(int,int), List<int>> anywhere, so this stays linear in
        // memory at millions of triangles.
        int degenerate = 0;
        var edges = new long[idx.Length];
        for (int t = 0; t < nTri; t++)
        {
            // Checks for cancellation every 65536 triangles, starting at the first.
            if ((t & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
            int a = canon[idx[t * 3]], b = canon[idx[t * 3 + 1]], c = canon[idx[t * 3 + 2]];
            double ux = v[b * 3] - v[a * 3], uy = v[b * 3 + 1] - v[a * 3 + 1], uz = v[b * 3 + 2] - v[a * 3 + 2];
            double vx = v[c * 3] - v[a * 3], vy = v[c * 3 + 1] - v[a * 3 + 1], vz = v[c * 3 + 2] - v[a * 3 + 2];
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            // Only an exact zero counts, so nearly collinear triangles pass. Degenerate triangles
            // still add their edges.
            if (a == b || b == c || a == c || nx * nx + ny * ny + nz * nz == 0) degenerate++;
            // The high half holds a and the low half holds b, cast to uint so it cannot
            // sign-extend over a. Sorting then groups keys by a, then b. Example: a=2, b=5 gives
            // 0x0000000200000005.
            edges[t * 3 + 0] = ((long)a << 32) | (uint)b;
            edges[t * 3 + 1] = ((long)b << 32) | (uint)c;
            edges[t * 3 + 2] = ((long)c << 32) | (uint)a;
        }

        // An edge counts as open or non-manifold if it occurs more than once in
        // its direction, or if its reverse is absent or occurs more than once.
        Array.Sort(edges);
        var border = 0;
        for (int i = 0; i < edges.Length; i++)
        {
            long e = edges[i];
            // Each surplus copy of a directed edge counts once, and the last copy still gets the
            // reverse check. The count is per directed-edge occurrence, so a lone triangle gives
            // 3.
            if (i + 1 < edges.Length && edges[i + 1] == e) { border++; continue; }
            // Swaps the halves, turning (a,b) into (b,a).
            long rev = ((e & 0xFFFFFFFFL) << 32) | (uint)(e >> 32);
            int j = Array.BinarySearch(edges, rev);
            // BinarySearch may land on any copy of a repeated key, so both neighbours are checked
            // to catch a reverse edge that occurs more than once.
            if (j < 0 || (j + 1 < edges.Length && edges[j + 1] == rev)
                      || (j > 0 && edges[j - 1] == rev)) border++;
        }

        // Union-find over triangles sharing a canonical vertex, with path halving.
        var parent = new int[nVert];
        int Root(int x) { for (; parent[x] != x; x = parent[x]) parent[x] = parent[parent[x]]; return x; }
        for (int i = 0; i < nVert; i++) parent[i] = i;
        // This groups vertices. Unreferenced vertices stay alone and never reach shellVol, so
        // Shells counts only pieces that have triangles.
        for (int t = 0; t < nTri; t++) { var ra = Root(canon[idx[t * 3]]); parent[Root(canon[idx[t * 3 + 1]])] = ra; parent[Root(canon[idx[t * 3 + 2]])] = ra; }

        // Per-shell signed volume; inverted = most shells negative is not a rule
        // call — we report the count and the total, and let the mixed-winding case
        // fail the watertight verdict separately.
        var shellVol = new Dictionary<int, double>();
        for (int t = 0; t < nTri; t++)
        {
            int a = canon[idx[t * 3]], b = canon[idx[t * 3 + 1]], c = canon[idx[t * 3 + 2]];
            // This is the signed volume of the tetrahedron from the origin to the triangle,
            // a·(b×c)/6, widened to double before multiplying. Over a closed shell the origin
            // cancels out. Example: (1,0,0),(0,1,0),(0,0,1) gives 1/6.
            double vol = ((double)v[a * 3] * ((double)v[b * 3 + 1] * v[c * 3 + 2] - (double)v[b * 3 + 2] * v[c * 3 + 1])
                        + (double)v[a * 3 + 1] * ((double)v[b * 3 + 2] * v[c * 3] - (double)v[b * 3] * v[c * 3 + 2])
                        + (double)v[a * 3 + 2] * ((double)v[b * 3] * v[c * 3 + 1] - (double)v[b * 3 + 1] * v[c * 3])) / 6.0;
            int r = Root(a);
            shellVol[r] = shellVol.GetValueOrDefault(r) + vol;
        }
        // Sane (positively-wound) meshes sum to +volume; interleaved winding
        // cancels the signed total, which is why a watertight-but-reversed mesh
        // must fail the verdict, not just the topology count.
        int inverted = shellVol.Values.Count(x => !(x > 0));

        // Vertices is the welded count. A shell summing to zero or NaN was counted as inverted. An
        // empty mesh reports a zero box instead of infinite bounds.
        return new MeshCheck(
            Triangles: nTri,
            Vertices: seen.Count,
            Shells: shellVol.Count,
            OpenOrNonManifoldEdges: border,
            DegenerateTriangles: degenerate,
            FiniteCoordinates: finite,
            VolumeMm3: shellVol.Values.Sum(),
            InvertedShells: inverted,
            Bounds: nTri == 0 ? new Bounds(0, 0, 0, 0, 0, 0) : new Bounds(min, mn1, mn2, mx, mx1, mx2));
    }
}
