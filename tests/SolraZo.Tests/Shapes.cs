using SolraZo.Core;

namespace SolraZo.Tests;

/// <summary>Small closed shapes and a result around them, for the tests that need a print model.</summary>
internal static class Shapes
{
    static readonly int[] BoxIndices =
        [0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5];

    /// <summary>A closed box, faces wound outward.</summary>
    public static MassingMesh Box(float x0, float y0, float z0, float x1, float y1, float z1)
    {
        var v = new float[24];
        for (int i = 0; i < 8; i++)
        {
            v[i * 3] = (i & 1) == 0 ? x0 : x1;
            v[i * 3 + 1] = (i & 2) == 0 ? y0 : y1;
            v[i * 3 + 2] = (i & 4) == 0 ? z0 : z1;
        }
        return new MassingMesh(v, (int[])BoxIndices.Clone());
    }

    /// <summary>The same box as triangles.</summary>
    public static Triangle[] BoxTriangles(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var m = Box((float)x0, (float)y0, (float)z0, (float)x1, (float)y1, (float)z1);
        Point3 P(int i) => new(m.Vertices[i * 3], m.Vertices[i * 3 + 1], m.Vertices[i * 3 + 2]);
        return Enumerable.Range(0, 12).Select(t => new Triangle(P(m.Indices[t * 3]), P(m.Indices[t * 3 + 1]), P(m.Indices[t * 3 + 2]))).ToArray();
    }

    /// <summary>A finished pass holding each mesh as one tile.</summary>
    public static MassingResult Result(params MassingMesh[] meshes)
    {
        var tiles = meshes.Select((m, i) => { var c = MeshCheck.Run(m); return new MassingTile(i + 1, i + 1, 1, 1, m, c, c.Bounds); }).ToArray();
        var empty = new MassingMesh([], []);
        return new MassingResult(tiles, 0.5, 1, ThinPartPolicy.Thicken, 1, 1, 1, 0, 0, 0, 0, 0, 0,
            Bounds.Union(tiles.Select(t => t.BoundsMm)), [], [], 0, [], new MassingPreview(meshes[0], empty, empty, 1));
    }

    /// <summary>A fresh folder under the temp path; deleted on dispose.</summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("solrazo-test-").FullName;
        public string File(string name) => System.IO.Path.Combine(Path, name);
        public void Dispose() => Directory.Delete(Path, true);
    }
}
