namespace SolraZo.Core;

/// <summary>
/// A finished surface mesh: flat float[] vertices (x,y,z per vertex) and int[] triangle
/// indices.
/// </summary>
public sealed class MassingMesh(float[] vertices, int[] indices)
{
    public float[] Vertices { get; } = vertices;
    public int[] Indices { get; } = indices;
    /// <summary>
    /// Integer division: 9 indices give 3 triangles, and leftover indices are dropped.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;
    public int VertexCount => Vertices.Length / 3;
}
