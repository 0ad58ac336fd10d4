/*
 * Holds records describing geometry failures and replaced elements, plus two helpers. Expand
 * widens a box so its X, Y and Z values each reach a minimum, and BoundsFrame builds orthonormal
 * local axes and converts points between world and local coordinates.
 */
namespace SolraZo.Core;

public record GeometryFailure(long[] ElementIds, int? Cell, string Stage, string Detail);
public record GeometryReplacement(long ElementId, string Name, string Kind, Bounds OriginalLocalBoundsMm, Bounds ReplacementLocalBoundsMm, string[] Warnings);
public static class BoundingMassRules
{
    public static Bounds Expand(Bounds b,double minimum)
    {
        if(!double.IsFinite(minimum)||minimum<=0||new[]{b.MinX,b.MinY,b.MinZ,b.MaxX,b.MaxY,b.MaxZ}.Any(v=>!double.IsFinite(v))||b.X<0||b.Y<0||b.Z<0)throw new ArgumentException("Invalid replacement bounds or minimum thickness.");
        // Each value below the minimum gets its shortfall split evenly across both sides. For
        // example, minimum 10 with X of 4 gives dx 3, lowering MinX and raising MaxX by 3 each.
        // Values already at or above the minimum stay unchanged.
        var dx=Math.Max(0,minimum-b.X)/2; var dy=Math.Max(0,minimum-b.Y)/2; var dz=Math.Max(0,minimum-b.Z)/2;
        return new(b.MinX-dx,b.MinY-dy,b.MinZ-dz,b.MaxX+dx,b.MaxY+dy,b.MaxZ+dz);
    }
}
public record BoundsFrame(Point3 Origin,Point3 X,Point3 Y,Point3 Z)
{
    static double Dot(Point3 a,Point3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
    static Point3 Unit(Point3 p){var l=p.Length;if(!double.IsFinite(l)||l<1e-12)throw new ArgumentException("Invalid local axes.");return new(p.X/l,p.Y/l,p.Z/l);}
    public static BoundsFrame FromXY(Point3 origin,Point3 x,Point3 y)
    {
        // v is recomputed as z cross u, so it is exactly perpendicular to u even if y was not. A y
        // parallel to x gives a zero cross product, and Unit throws.
        var u=Unit(x); var z=Unit(Point3.Cross(u,y)); var v=Unit(Point3.Cross(z,u));
        return new(origin,u,v,z);
    }
    /// <summary>
    /// This projection inverts World only when the axes are orthonormal, as FromXY guarantees.
    /// </summary>
    public Point3 Local(Point3 world){var d=world-Origin;return new(Dot(d,X),Dot(d,Y),Dot(d,Z));}
    public Point3 World(Point3 p)=>Origin+new Point3(X.X*p.X+Y.X*p.Y+Z.X*p.Z,X.Y*p.X+Y.Y*p.Y+Z.Y*p.Z,X.Z*p.X+Y.Z*p.Y+Z.Z*p.Z);
}
