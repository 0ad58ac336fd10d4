namespace SolraZo.Core;

/// <summary>
/// An indexed triangle soup: three coordinates per vertex, three vertex
/// indices per triangle.
/// </summary>
public sealed class MassingMesh
{
    /// <summary>Creates the mesh from its coordinates and triangle indices.</summary>
    public MassingMesh(float[] vertices, int[] indices)
    {
        Vertices = vertices;
        Indices = indices;
    }

    /// <summary>The vertex coordinates, x, y and z in turn.</summary>
    public float[] Vertices { get; }

    /// <summary>The triangle indices, three per triangle.</summary>
    public int[] Indices { get; }

    /// <summary>
    /// Integer division drops trailing indices short of a full triangle, and trailing coordinates
    /// short of a vertex below.
    /// </summary>
    public int TriangleCount => Indices.Length / 3;

    public int VertexCount => Vertices.Length / 3;
}
