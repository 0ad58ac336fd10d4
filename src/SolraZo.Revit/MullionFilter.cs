/*
 * Decides whether an element or one of its geometry pieces counts as a mullion, and whether a
 * straight mullion solid stays in the print copy. Keep projects every triangulated vertex onto the
 * member axis and two perpendicular directions, converts the section extents from feet to
 * millimetres and hands them to PrintRules.KeepMullion. A solid it cannot measure, or whose volume
 * differs from its bounding box, is kept, and reason says why.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SolraZo.Core;
namespace SolraZo.Revit;
/// <summary>
/// The element's own category is checked first, then the category of the geometry's graphics style;
/// the window-frame category is resolved by name, so it matches only where that enum member exists.
/// </summary>
internal static class MullionFilter { public static bool IsMullion(Element element, GeometryObject? geometry = null) { if (element.Category?.Id.Value == (long)BuiltInCategory.OST_CurtainWallMullions) return true; var sid = geometry?.GraphicsStyleId; if (sid is null || sid == ElementId.InvalidElementId) return false; var d=element.Document; if (d.GetElement(sid) is GraphicsStyle gs && gs.GraphicsStyleCategory is Category c){ if(c.Id.Value == (long)BuiltInCategory.OST_CurtainWallMullions) return true; if(Enum.TryParse("OST_WindowsFrameMullionsProjection",out BuiltInCategory fb) && c.Id.Value==(long)fb) return true;} return false; }
public static bool Keep(Element element, Solid solid, PrintProfile profile, out string reason)
{
    const double MillimetresPerFoot=304.8;
    reason="Mullion retained: cross-section could not be established.";
    if(element.Location is not LocationCurve lc || lc.Curve is not Line line){return true;}
    // A face whose normal is perpendicular to the axis is a side face; its normal and normal ×
    // axis give the depth and width directions.
    XYZ along=(line.GetEndPoint(1)-line.GetEndPoint(0)).Normalize(); var pf=solid.Faces.Cast<Face>().OfType<PlanarFace>().FirstOrDefault(f=>Math.Abs(f.FaceNormal.DotProduct(along))<1e-7); if(pf is null)return true;
    XYZ normal=pf.FaceNormal.Normalize(), width=along.CrossProduct(normal).Normalize(); List<double> n=[],w=[],a=[];
    foreach(Face f in solid.Faces){using var mesh=f.Triangulate();foreach(var v in mesh.Vertices){n.Add(v.DotProduct(normal));w.Add(v.DotProduct(width));a.Add(v.DotProduct(along));}}
    if(n.Count==0)return true;
    // boxVolume is in cubic feet; a 0.2 × 0.1 × 10 ft box gives 0.2, so the allowed volume gap is
    // max(1e-10, 2e-7).
    double depth=(n.Max()-n.Min())*MillimetresPerFoot,sect=(w.Max()-w.Min())*MillimetresPerFoot,boxVolume=(n.Max()-n.Min())*(w.Max()-w.Min())*(a.Max()-a.Min());
    if(Math.Abs(solid.Volume-boxVolume)>Math.Max(1e-10,boxVolume*1e-6)){reason="Mullion retained for review: non-rectangular or tapered section; local thickness is uncertain.";return true;}
    bool keep=PrintRules.KeepMullion(depth,sect,profile);
    reason=$"Mullion {(keep?"retained at original position":"removed from print copy")}: section {depth/profile.Scale:F3} × {sect/profile.Scale:F3} mm; target {profile.MinWall:F3} mm. Bounding section is not a local-thickness test.";
    return keep;
}
}
