namespace SolraZo.Core;

/// <summary>A point or vector in millimetres. Equal by value, so it serves as a dictionary key.</summary>
public readonly record struct Point3(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public static Point3 Cross(Point3 a, Point3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Point3 operator +(Point3 a, Point3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3 operator -(Point3 a, Point3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

/// <summary>One triangle, wound counter-clockwise seen from outside.</summary>
public readonly record struct Triangle(Point3 A, Point3 B, Point3 C);

/// <summary>One cell of a split plan, numbered from 1; X, Y and Z are 1-based grid indices.</summary>
public sealed record SplitCell(int Number, int X, int Y, int Z, Bounds Bounds);

/// <summary>How a model is cut into bed-sized cells, with the warnings the plan raised.</summary>
public sealed record SplitPlan(int Columns, int Rows, int Layers, IReadOnlyList<SplitCell> Cells,
    IReadOnlyList<string>? Notes = null);
