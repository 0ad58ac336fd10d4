using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// Door subcategories such as Swing and Clearance are annotations, not physical geometry, and
/// must not be printed as part of the door. Silently omitting physical geometry is worse, because
/// the print would then misrepresent the building.
/// </summary>
internal static partial class DoorGeometryFilter
{
    /// <summary>
    /// Only doors are ever excluded; every other element returns false immediately.
    /// </summary>
    internal static bool IsDoor(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;

    /// <summary>
    /// True  = named non-physical subcategory (Swing/Clearance) → skip the mass;
    /// false = physical → keep;
    /// throws = door whose face subcategories MIX meanings on one solid — a family
    ///          topology that cannot be partitioned per face here, and silently keeping
    ///          or dropping it both misrepresent the geometry. Author the family with
    ///          separate geometry for those faces, or exclude the door explicitly.
    /// </summary>
    internal static bool Exclude(Element owner, GeometryObject geometry)
    {
        if (!IsDoor(owner)) return false;
        // A Swing/Clearance style on the whole object skips it without inspecting faces.
        if (DoorGeometryRules.IsNonPhysical(Subcategory(owner, geometry))) return true;
        // Solids with no faces are kept, because All over an empty set would be true and drop
        // them.
        if (geometry is Solid solid && solid.Faces.Size > 0)
        {
            // Faces can carry their own subcategory, so each face is classified separately.
            var faces = solid.Faces.Cast<Face>().Select(f => DoorGeometryRules.IsNonPhysical(Subcategory(owner, f))).ToArray();
            if (faces.All(x => x)) return true;
            if (faces.Any(x => x))
                throw new InvalidOperationException("Door contains mixed physical and swing/clearance faces in one solid. Separate these family subcategories or exclude the door before printing.");
        }
        return false;
    }

    private static string? Subcategory(Element e, GeometryObject g) =>
        e.Document.GetElement(g.GraphicsStyleId) is GraphicsStyle style ? style.GraphicsStyleCategory?.Name : null;
}
