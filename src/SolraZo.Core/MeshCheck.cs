using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolraZo.Core;

/// <summary>
/// The independent graded check: read the triangle soup a massing came out as
/// and judge it by its facts, shells, edges, volume and bounds, never by how
/// it was built.
/// </summary>
public sealed record MeshCheck(
    int Triangles,
    int Vertices,
    /// <summary>The number of connected shells in the soup.</summary>
    int Shells,
    /// <summary>Edges with other than two triangles, open rims and internal
    /// folds both: zero on a watertight shell.</summary>
    int OpenOrNonManifoldEdges,
    /// <summary>Zero-area triangles, which carry no direction.</summary>
    int DegenerateTriangles,
    /// <summary>False when any coordinate is NaN or infinite.</summary>
    bool FiniteCoordinates,
    double VolumeMm3,
    /// <summary>The number of shells whose enclosed volume is not positive.</summary>
    int InvertedShells,
    Bounds Bounds)
{
    /// <summary>The piece is watertight: every edge shared by exactly two
    /// triangles, no degenerate triangle, every coordinate finite, no
    /// inverted shell.</summary>
    public bool Watertight =>
        OpenOrNonManifoldEdges == 0 && DegenerateTriangles == 0
        && FiniteCoordinates && InvertedShells == 0 && Triangles > 0;

    /// <summary>Judges the mesh's facts from its indexed triangle soup, shell
    /// by shell.</summary>
    public static MeshCheck Run(MassingMesh mesh, CancellationToken cancel = default)
    {
        var positions = mesh.Vertices;
        var indices = mesh.Indices;
        int triangles = indices.Length / 3;
        int vertices = positions.Length / 3;
        bool finite = true;
        double minX = double.PositiveInfinity, minY = minX, minZ = minX;
        double maxX = double.NegativeInfinity, maxY = maxX, maxZ = maxX;
        // A non-finite vertex clears the finite flag and is left out of the bounds, while
        // unreferenced vertices still widen them.
        for (int v = 0; v < vertices; v++)
        {
            float x = positions[v * 3], y = positions[v * 3 + 1], z = positions[v * 3 + 2];
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z))
                finite = false;
            else
            {
                minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y); maxZ = Math.Max(maxZ, z);
            }
        }
        // Vertices with identical coordinates are welded into one; shells are
        // connected components by shared vertex, and a shell's volume is the
        // sum of its signed tetrahedra about the origin.
        var representative = new int[vertices];
        var welded = new Dictionary<(float, float, float), int>(vertices);
        for (int i = 0; i < vertices; i++)
        {
            var key = (positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
            // The first vertex at a coordinate keeps its own index, so every representative is the
            // lowest index at that position.
            if (!welded.TryGetValue(key, out int first)) welded.Add(key, first = i);
            representative[i] = first;
        }
        int degenerate = 0;
        var edges = new long[indices.Length];
        for (int t = 0; t < triangles; t++)
        {
            // Polls cancellation on triangle 0 and then every 65536 triangles.
            if ((t & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
            int a = representative[indices[t * 3]];
            int b = representative[indices[t * 3 + 1]];
            int c = representative[indices[t * 3 + 2]];
            double e1x = positions[b * 3] - positions[a * 3];
            double e1y = positions[b * 3 + 1] - positions[a * 3 + 1];
            double e1z = positions[b * 3 + 2] - positions[a * 3 + 2];
            double e2x = positions[c * 3] - positions[a * 3];
            double e2y = positions[c * 3 + 1] - positions[a * 3 + 1];
            double e2z = positions[c * 3 + 2] - positions[a * 3 + 2];
            double px = e1y * e2z - e1z * e2y, py = e1z * e2x - e1x * e2z, pz = e1x * e2y - e1y * e2x;
            // Coinciding welded corners and a zero cross product from collinear corners both count
            // as degenerate.
            if (a == b || b == c || a == c || px * px + py * py + pz * pz == 0) degenerate++;
            // The directed edges a-b, b-c, c-a, packed as the vertex pair, and
            // validated by sorting: a manifold edge appears as exactly two
            // opposite-direction entries, any other count is an open rim or a
            // non-manifold edge.
            edges[t * 3] = ((long)a << 32) | (uint)b;
            edges[t * 3 + 1] = ((long)b << 32) | (uint)c;
            edges[t * 3 + 2] = ((long)c << 32) | (uint)a;
        }
        Array.Sort(edges);
        int nonManifoldEdges = 0;
        for (int e = 0; e < edges.Length; e++)
        {
            long edge = edges[e];
            // Counting is per directed entry, not per edge: a lone triangle scores 3, and every
            // copy of a repeated direction but the last is counted here.
            if (e + 1 < edges.Length && edges[e + 1] == edge) { nonManifoldEdges++; continue; }
            // Swapping the halves gives the same pair in reverse direction.
            long opposite = ((edge & 0xFFFFFFFFL) << 32) | (uint)(edge >> 32);
            int index = Array.BinarySearch(edges, opposite);
            // No opposite edge, or more than one copy of it.
            if (index < 0 || (index + 1 < edges.Length && edges[index + 1] == opposite)
                || (index > 0 && edges[index - 1] == opposite))
                nonManifoldEdges++;
        }
        var parent = new int[vertices];
        int Root(int x)
        {
            // Path halving points each visited node at its grandparent.
            while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
            return x;
        }
        for (int v = 0; v < vertices; v++) parent[v] = v;
        for (int t = 0; t < triangles; t++)
        {
            int r = Root(representative[indices[t * 3]]);
            // Only merge at a representative, so each weld key resolves once.
            parent[Root(representative[indices[t * 3 + 1]])] = r;
            parent[Root(representative[indices[t * 3 + 2]])] = r;
        }
        var shellVolume = new Dictionary<int, double>();
        for (int t = 0; t < triangles; t++)
        {
            int a = representative[indices[t * 3]];
            int b = representative[indices[t * 3 + 1]];
            int c = representative[indices[t * 3 + 2]];
            double ax = positions[a * 3], ay = positions[a * 3 + 1], az = positions[a * 3 + 2];
            double bx = positions[b * 3], by = positions[b * 3 + 1], bz = positions[b * 3 + 2];
            double cx = positions[c * 3], cy = positions[c * 3 + 1], cz = positions[c * 3 + 2];
            // Signed volume of the tetrahedron from the origin to a, b, c. Corners (1,0,0),
            // (0,1,0), (0,0,1) give 1/6, and the reverse winding gives -1/6.
            double volume = (ax * (by * cz - bz * cy) + ay * (bz * cx - bx * cz) + az * (bx * cy - by * cx)) / 6;
            // After the union all three corners share one root, so the first corner names the
            // shell.
            int shell = Root(a);
            shellVolume[shell] = shellVolume.GetValueOrDefault(shell) + volume;
        }
        // The negated test also counts a zero or NaN volume as inverted.
        int inverted = shellVolume.Values.Count(x => !(x > 0));
        // Vertices reports welded positions, and shells count only components holding a triangle.
        return new MeshCheck(triangles, welded.Count, shellVolume.Count, nonManifoldEdges, degenerate,
            finite, shellVolume.Values.Sum(), inverted,
            triangles == 0 ? new Bounds(0, 0, 0, 0, 0, 0) : new Bounds(minX, minY, minZ, maxX, maxY, maxZ));
    }
}
