// Stand-in for Revit's API, namespace Autodesk.Revit.DB (points, transforms, boxes and geometry):
// only the types and members the SolraZo add-in calls, written from those calls. XYZ, Transform and
// BoundingBoxXYZ do their arithmetic; Solid, Face and Mesh hand back the triangles they were made with.
// No Revit behaviour is rebuilt: Boolean operations are not done here (they fail, as Revit's can).
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>A point or vector in feet.</summary>
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisZ => new(0, 0, 1);

    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() { var l = GetLength(); return l == 0 ? this : this / l; }
    public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
    public XYZ CrossProduct(XYZ v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static XYZ operator /(XYZ a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}

/// <summary>An origin and three basis vectors: p maps to Origin + BasisX·x + BasisY·y + BasisZ·z.</summary>
public class Transform : IDisposable
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = new(1, 0, 0);
    public XYZ BasisY { get; set; } = new(0, 1, 0);
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;

    /// <summary>A new identity each time, since a transform can be changed.</summary>
    public static Transform Identity => new();
    public static Transform CreateTranslation(XYZ vector) => new() { Origin = vector };

    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    internal XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

    /// <summary>This transform applied after <paramref name="right"/>.</summary>
    public Transform Multiply(Transform right) => new()
    {
        Origin = OfPoint(right.Origin),
        BasisX = OfVector(right.BasisX),
        BasisY = OfVector(right.BasisY),
        BasisZ = OfVector(right.BasisZ),
    };

    public Transform Inverse
    {
        get
        {
            // The inverse of the basis matrix is its adjugate over its determinant: the rows of the
            // inverse are the cross products of the basis columns.
            double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
            XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
            var inverse = new Transform
            {
                BasisX = new XYZ(r0.X, r1.X, r2.X),
                BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
            };
            inverse.Origin = -inverse.OfVector(Origin);
            return inverse;
        }
    }

    public void Dispose() { }
}

/// <summary>A box from Min to Max in the coordinates of its Transform.</summary>
public class BoundingBoxXYZ : IDisposable
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public void Dispose() { }
}

public class Options : IDisposable
{
    public ViewDetailLevel DetailLevel { get; set; }
    public void Dispose() { }
}

public enum ViewDetailLevel { Fine }

public abstract class GeometryObject : IDisposable
{
    public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    /// <summary>A copy moved by <paramref name="transform"/>.</summary>
    internal abstract GeometryObject Transformed(Transform transform);
    public void Dispose() { }
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> objects;
    public GeometryElement(IEnumerable<GeometryObject> objects) => this.objects = objects.ToList();
    public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal override GeometryObject Transformed(Transform transform) =>
        new GeometryElement(objects.Select(o => o.Transformed(transform))) { GraphicsStyleId = GraphicsStyleId };
}

/// <summary>Symbol geometry placed by a transform.</summary>
public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement symbol;
    private readonly Transform transform;
    public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
    {
        symbol = symbolGeometry;
        this.transform = transform;
    }
    public GeometryElement GetInstanceGeometry() => (GeometryElement)symbol.Transformed(transform);
    internal override GeometryObject Transformed(Transform by) =>
        new GeometryInstance(symbol, by.Multiply(transform)) { GraphicsStyleId = GraphicsStyleId };
}

/// <summary>A closed body made of the faces it was given.</summary>
public class Solid : GeometryObject
{
    public Solid(IEnumerable<Face> faces) => Faces = new FaceArray(faces);
    public FaceArray Faces { get; }

    /// <summary>Sum of the signed tetrahedra each triangle spans with the origin.</summary>
    public double Volume => Triangles().Sum(t => t[0].DotProduct(t[1].CrossProduct(t[2]))) / 6;

    public BoundingBoxXYZ GetBoundingBox()
    {
        var points = Triangles().SelectMany(t => t).ToList();
        if (points.Count == 0) return new BoundingBoxXYZ();
        return new BoundingBoxXYZ
        {
            Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
        };
    }

    private IEnumerable<XYZ[]> Triangles() => Faces.Cast<Face>().SelectMany(f => f.Triangles());

    internal override GeometryObject Transformed(Transform transform) =>
        new Solid(Faces.Cast<Face>().Select(f => (Face)f.Transformed(transform))) { GraphicsStyleId = GraphicsStyleId };
}

public class FaceArray : IEnumerable
{
    private readonly List<Face> faces;
    public FaceArray(IEnumerable<Face> faces) => this.faces = faces.ToList();
    public int Size => faces.Count;
    public IEnumerator GetEnumerator() => faces.GetEnumerator();
}

/// <summary>A face made of triangles: every three corners are one triangle.</summary>
public class Face : GeometryObject
{
    public Face(IEnumerable<XYZ> triangleCorners) => Corners = triangleCorners.ToList();
    internal IReadOnlyList<XYZ> Corners { get; }
    public Mesh Triangulate() => new(Corners);
    internal IEnumerable<XYZ[]> Triangles() =>
        Enumerable.Range(0, Corners.Count / 3).Select(i => new[] { Corners[3 * i], Corners[3 * i + 1], Corners[3 * i + 2] });
    internal override GeometryObject Transformed(Transform transform) =>
        new Face(Corners.Select(transform.OfPoint)) { GraphicsStyleId = GraphicsStyleId };
}

/// <summary>A flat face; its normal and origin come from its first triangle.</summary>
public class PlanarFace : Face
{
    public PlanarFace(IEnumerable<XYZ> triangleCorners) : base(triangleCorners) { }
    public XYZ FaceNormal => (Corners[1] - Corners[0]).CrossProduct(Corners[2] - Corners[0]).Normalize();
    public XYZ Origin => Corners[0];
    public IList<CurveLoop> EdgeLoops { get; } = new List<CurveLoop>();
    public IList<CurveLoop> GetEdgesAsCurveLoops() => EdgeLoops.ToList();
    internal override GeometryObject Transformed(Transform transform)
    {
        var face = new PlanarFace(Corners.Select(transform.OfPoint)) { GraphicsStyleId = GraphicsStyleId };
        foreach (var loop in EdgeLoops)
        {
            var moved = new CurveLoop();
            foreach (var curve in loop) moved.Append(curve.Transformed(transform));
            face.EdgeLoops.Add(moved);
        }
        return face;
    }
}

/// <summary>Triangles: every three vertices are one triangle.</summary>
public class Mesh : GeometryObject
{
    public Mesh(IEnumerable<XYZ> triangleCorners) => Vertices = triangleCorners.ToList();
    public IList<XYZ> Vertices { get; }
    public int NumTriangles => Vertices.Count / 3;
    public MeshTriangle get_Triangle(int index) => new(Vertices[3 * index], Vertices[3 * index + 1], Vertices[3 * index + 2]);
    internal override GeometryObject Transformed(Transform transform) =>
        new Mesh(Vertices.Select(transform.OfPoint)) { GraphicsStyleId = GraphicsStyleId };
}

public class MeshTriangle
{
    private readonly XYZ[] vertices;
    internal MeshTriangle(params XYZ[] vertices) => this.vertices = vertices;
    public XYZ get_Vertex(int index) => vertices[index];
}

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    internal abstract override Curve Transformed(Transform transform);
}

public class Line : Curve
{
    private readonly XYZ start, end;
    private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);
    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
    internal override Curve Transformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end));
}

public class CurveLoop : IEnumerable<Curve>, IDisposable
{
    private readonly List<Curve> curves = new();
    public void Append(Curve curve) => curves.Add(curve);
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class CurveArray : IEnumerable
{
    private readonly List<Curve> curves = new();
    public void Append(Curve curve) => curves.Add(curve);
    public IEnumerator GetEnumerator() => curves.GetEnumerator();
}

public class CurveArrArray : IEnumerable
{
    private readonly List<CurveArray> arrays = new();
    public int Size => arrays.Count;
    public CurveArray this[int index] => arrays[index];
    public void Append(CurveArray curves) => arrays.Add(curves);
    public IEnumerator GetEnumerator() => arrays.GetEnumerator();
}

/// <summary>Points at an element, or at one geometry object of it.</summary>
public class Reference
{
    public Reference(Element element) : this(element, null) { }
    public Reference(Element element, GeometryObject geometryObject)
    {
        ElementId = element.Id;
        GeometryObject = geometryObject;
    }
    public ElementId ElementId { get; }
    public GeometryObject GeometryObject { get; }
}

public static class SolidUtils
{
    public static Solid Clone(Solid solid) => (Solid)solid.Transformed(Transform.Identity);
    public static Solid CreateTransformed(Solid solid, Transform transform) => (Solid)solid.Transformed(transform);
}

public static class GeometryCreationUtilities
{
    /// <summary>
    /// Sweeps each loop (taken as a convex polygon through its curves' start points) along the
    /// direction: two caps fanned into triangles and a pair of triangles per side, wound outward.
    /// </summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
    {
        var faces = new List<Face>();
        var step = extrusionDir.Normalize() * extrusionDist;
        foreach (var loop in profileLoops)
        {
            var p = loop.Select(c => c.GetEndPoint(0)).ToList();
            var turn = p.Select((a, i) => a.CrossProduct(p[(i + 1) % p.Count])).Aggregate(XYZ.Zero, (a, b) => a + b);
            // The loop is walked counter-clockwise about the sweep, so its sides face outward.
            if (turn.DotProduct(step) < 0) p.Reverse();
            var q = p.Select(a => a + step).ToList();
            var bottom = new List<XYZ>();
            var top = new List<XYZ>();
            for (int i = 1; i + 1 < p.Count; i++)
            {
                bottom.AddRange(new[] { p[0], p[i + 1], p[i] });
                top.AddRange(new[] { q[0], q[i], q[i + 1] });
            }
            faces.Add(new PlanarFace(bottom));
            faces.Add(new PlanarFace(top));
            for (int i = 0; i < p.Count; i++)
            {
                int j = (i + 1) % p.Count;
                faces.Add(new PlanarFace(new[] { p[i], p[j], q[j], p[i], q[j], q[i] }));
            }
        }
        return new Solid(faces);
    }
}

public static class BooleanOperationsUtils
{
    /// <summary>The stand-in does no Boolean operations: it fails the way Revit does when one cannot be made.</summary>
    public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
        throw new Exceptions.InvalidOperationException("The Revit API stand-in does not compute Boolean operations.");
}

public enum BooleanOperationsType { Union }

public static class HostObjectUtils
{
    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) =>
        hostObject.SideFaces.TryGetValue(side, out var faces) ? faces.ToList() : new List<Reference>();
}
