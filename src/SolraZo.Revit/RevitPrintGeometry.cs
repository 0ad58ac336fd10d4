using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>Revit geometry as the core's triangles.</summary>
internal static class RevitPrintGeometry
{
    /// <summary>The solid's faces as triangles, every coordinate multiplied by <paramref name="factor"/>.</summary>
    public static List<Triangle> Triangulate(Solid solid, double factor)
    {
        Point3 P(XYZ p) => new(p.X * factor, p.Y * factor, p.Z * factor);
        var triangles = new List<Triangle>();
        foreach (Face face in solid.Faces)
        {
            using var mesh = face.Triangulate();
            for (int i = 0; i < mesh.NumTriangles; i++)
            {
                var t = mesh.get_Triangle(i);
                triangles.Add(new Triangle(P(t.get_Vertex(0)), P(t.get_Vertex(1)), P(t.get_Vertex(2))));
            }
        }
        return triangles;
    }
}
