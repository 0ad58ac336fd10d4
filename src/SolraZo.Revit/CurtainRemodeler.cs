using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>Rebuilds curtain walls as printable frames and panels.</summary>
internal static class CurtainRemodeler
{
    private const double MillimetresPerFoot = 304.8;

    internal static List<Solid> Read(Element element)
    {
        var result = new List<Solid>();
        void Visit(GeometryElement items)
        {
            foreach (GeometryObject item in items)
            {
                // Door swing and clearance geometry is filtered out at every nesting level, not
                // only at the top.
                if (DoorGeometryFilter.Exclude(element, item)) continue;
                if (item is Solid solid && solid.Faces.Size > 0)
                {
                    // The solid is cloned so it stays valid after the owning GeometryElement is
                    // disposed.
                    result.Add(SolidUtils.Clone(solid));
                }
                else if (item is GeometryInstance instance)
                {
                    using GeometryElement nested = instance.GetInstanceGeometry();
                    if (nested != null) Visit(nested);
                }
                else if (item is Mesh mesh && mesh.NumTriangles > 0)
                {
                    // A mesh cannot take part in solid booleans, so mesh geometry stops the whole
                    // read instead of being dropped silently.
                    throw new InvalidOperationException("Mesh-only geometry requires review.");
                }
            }
        }
        try
        {
            using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
            using GeometryElement geometry = element.get_Geometry(options);
            if (geometry != null) Visit(geometry);
            return result;
        }
        catch
        {
            // Any solids already cloned are disposed before the error is passed on, so a failed
            // read leaves nothing behind.
            foreach (Solid s in result) s.Dispose();
            throw;
        }
    }

    internal static XYZ[] Rectangle(CurveLoop loop)
    {
        Curve[] curves = [.. loop];
        // Cell corners come from each curve's start point, which assumes a closed loop in
        // sequence.
        if (curves.Length != 4 || curves.Any(c => c is not Line))
            throw new InvalidOperationException("Cell is not a four-sided straight rectangle.");
        XYZ[] corners = [.. curves.Select(c => c.GetEndPoint(0))];
        XYZ u = corners[1] - corners[0];
        XYZ v = corners[3] - corners[0];
        // The two edges must have length, be perpendicular within 1e-6, and corner 2 must equal
        // corner 0 plus both edges; together these prove a planar rectangle.
        if (u.GetLength() < 1e-8 || v.GetLength() < 1e-8
            || Math.Abs(u.Normalize().DotProduct(v.Normalize())) > 1e-6
            || (corners[0] + u + v - corners[2]).GetLength() > 1e-6)
            throw new InvalidOperationException("Cell is irregular or non-planar.");
        return corners;
    }

    internal static bool IsGlazing(Element panel)
    {
        Material[] materials = [.. panel.GetMaterialIds(false).Select(id => panel.Document.GetElement(id)).OfType<Material>()];
        // A panel with no materials, or a mix of transparent and opaque ones, gets no guess; it is
        // sent for review.
        if (materials.Length == 0 || materials.Any(m => m.Transparency > 0) && materials.Any(m => m.Transparency == 0))
            throw new RepresentationReviewException(panel.Id.Value, "Curtain panel materials are ambiguous. Review before removing its surfaces.", RepresentationReason.AmbiguousMaterials);
        return materials.All(m => m.Transparency > 0);
    }

    internal static (bool Glazing, XYZ[] Corners) Inspect(Wall host, Element element, PrintProfile profile)
    {
        try
        {
            // Materials are checked before the panel type, so a material review takes priority
            // over a geometry failure.
            bool glazing = IsGlazing(element);
            if (element is not Panel panel)
                throw new InvalidOperationException("This curtain infill is not a supported system panel.");
            ElementId uGrid = ElementId.InvalidElementId;
            ElementId vGrid = ElementId.InvalidElementId;
            panel.GetRefGridLines(ref uGrid, ref vGrid);
            using CurtainCell cell = host.CurtainGrid.GetCell(uGrid, vGrid);
            CurveArrArray loops = cell.CurveLoops;
            if (loops.Size != 1)
                throw new InvalidOperationException("Cell contains multiple boundaries.");
            using var loop = new CurveLoop();
            foreach (Curve curve in loops[0]) loop.Append(curve);
            XYZ[] corners = Rectangle(loop);
            // This call only validates the cell size. An undersized cell throws here and is
            // reported as UndersizedOpening.
            FrameRecipe.Create((corners[1] - corners[0]).GetLength() * MillimetresPerFoot, (corners[3] - corners[0]).GetLength() * MillimetresPerFoot, profile);
            return (glazing, corners);
        }
        catch (RepresentationReviewException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not ExportBudgetException)
        {
            throw new RepresentationReviewException(element.Id.Value, ex.Message, ex is UndersizedOpeningException ? RepresentationReason.UndersizedOpening : RepresentationReason.UnsupportedShape);
        }
    }

    private static Solid Strip(XYZ start, XYZ end, XYZ normal, double thickness)
    {
        // The strip's half-width lies in the cell plane, perpendicular to the edge; the base loop
        // is moved back half a thickness along the normal so the extrusion is centred on the cell
        // plane.
        XYZ side = (end - start).Normalize().CrossProduct(normal).Normalize() * thickness / 2d;
        start -= normal * thickness / 2d;
        end -= normal * thickness / 2d;
        XYZ[] corners = [start - side, end - side, end + side, start + side];
        using var loop = new CurveLoop();
        for (int i = 0; i < 4; i++)
            loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, normal, thickness);
    }

    public static List<SourceSolid> Create(Wall host, PrintProfile profile, ISet<long> originals, ISet<long>? approved, List<string> notes, IReadOnlyDictionary<long, ReplacementProposal>? replacements = null)
    {
        var output = new List<SourceSolid>();
        var frames = new List<SourceSolid>();
        var edges = new Dictionary<string, (XYZ Start, XYZ End, XYZ Normal, HashSet<long> Ids)>();
        long hostId = host.Id.Value;
        Element[] panels = [.. host.CurtainGrid.GetPanelIds()
            .Select(id => host.Document.GetElement(id))
            .Where(e => approved == null || approved.Contains(e.Id.Value))];
        // Mullions are kept when there are no panels to frame or when the host is exported as
        // original; later branches can also switch this on.
        bool keepMullions = panels.Length == 0 || originals.Contains(hostId);
        // Frame width in feet. For example, a MinWall of 1 and a Scale of 100 give 100 mm, and 100
        // / 304.8 is about 0.328 ft.
        double frameWidth = profile.MinWall * profile.Scale / MillimetresPerFoot;
        try
        {
            foreach (Element element in panels)
            {
                long id = element.Id.Value;
                // Every solid is tagged with both the host id and the panel id.
                SourceSolid Wrap(Solid s) => new(id, s, [hostId, id]);

                if (replacements != null && replacements.TryGetValue(id, out var proposal))
                {
                    output.Add(new SourceSolid(id, SolidUtils.Clone(proposal.Solid), [hostId, id]));
                    // Replacement and original panels keep their own edges out of the generated
                    // frame, so the original mullions must remain around them.
                    keepMullions = true;
                }
                else if (originals.Contains(hostId) || originals.Contains(id))
                {
                    output.AddRange(Read(element).Select(Wrap));
                    keepMullions = true;
                }
                else
                {
                    try
                    {
                        (bool glazing, XYZ[] corners) = Inspect(host, element, profile);
                        // The normal is the cross product of the two edges from corner 0, so its
                        // direction follows the corner winding.
                        XYZ normal = (corners[1] - corners[0]).CrossProduct(corners[3] - corners[0]).Normalize();
                        for (int i = 0; i < 4; i++)
                        {
                            XYZ start = corners[i];
                            XYZ end = corners[(i + 1) % 4];
                            string startKey = Key(start);
                            string endKey = Key(end);
                            // Ordering the two corner keys makes an edge shared by neighbouring
                            // cells produce one key whichever direction each cell walks it, so
                            // each shared edge yields a single frame strip.
                            string key = string.CompareOrdinal(startKey, endKey) < 0 ? startKey + "|" + endKey : endKey + "|" + startKey;
                            if (edges.TryGetValue(key, out var edge))
                                edge.Ids.Add(id);
                            else
                                edges.Add(key, (start, end, normal, new HashSet<long> { hostId, id }));
                        }
                        // Glazed panels contribute only frame edges; only opaque panels keep their
                        // body.
                        if (!glazing)
                            output.AddRange(Read(element).Select(Wrap));
                        notes.Add($"Curtain panel {id}: {(glazing ? "glazing removed; open frame" : "opaque panel preserved with simplified surrounding frame")}.");
                    }
                    catch (RepresentationReviewException)
                    {
                        throw;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException && ex is not ExportBudgetException)
                    {
                        throw new RepresentationReviewException(id, "Curtain cell needs review: " + ex.Message, RepresentationReason.UnsupportedShape);
                    }
                }
            }

            // Each strip is unioned into the first frame it merges with. A strip whose unions all
            // fail stays as its own solid, so the output can hold several frames.
            foreach (var edge in edges.Values)
            {
                var strip = new SourceSolid(hostId, Strip(edge.Start, edge.End, edge.Normal, frameWidth), [.. edge.Ids]);
                bool merged = false;
                for (int i = 0; i < frames.Count; i++)
                {
                    try
                    {
                        Solid union = BooleanOperationsUtils.ExecuteBooleanOperation(frames[i].Solid, strip.Solid, BooleanOperationsType.Union);
                        long[] ids = [.. frames[i].Ids.Concat(strip.Ids).Distinct()];
                        // Both inputs are disposed only after the union succeeds; a failed union
                        // leaves them both alive for the next attempt.
                        frames[i].Solid.Dispose();
                        strip.Solid.Dispose();
                        frames[i] = new SourceSolid(hostId, union, ids);
                        merged = true;
                        break;
                    }
                    catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // Union failed; try the next frame or keep the strip separate.
                    }
                }
                if (!merged) frames.Add(strip);
            }
            output.AddRange(frames);

            if (keepMullions)
            {
                foreach (ElementId mullionId in host.CurtainGrid.GetMullionIds().Where(m => approved == null || approved.Contains(m.Value)))
                {
                    output.AddRange(Read(host.Document.GetElement(mullionId)).Select(s => new SourceSolid(mullionId.Value, s, [hostId, mullionId.Value])));
                }
            }

            // The host wall's own geometry is never read, so it cannot be exported alongside the
            // panels.
            notes.Add($"Curtain host {hostId}: {edges.Count} unique frame members; host geometry omitted to avoid double export. {(keepMullions ? "Original mullions retained for reviewed original panels; inspect contacts with generated frames." : "Original detailed mullions replaced by cell frames.")}");
            return output;
        }
        catch
        {
            // Distinct stops a solid that appears in both lists from being disposed twice; frames
            // are only copied into output at the end.
            foreach (Solid s in output.Concat(frames).Select(s => s.Solid).Distinct()) s.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Coordinates are rounded to six decimal places of feet and printed with the invariant
    /// culture, so corners shared by neighbouring cells give identical keys on any machine locale;
    /// adding zero turns a rounded -0 into 0.
    /// </summary>
    internal static string Key(XYZ p) =>
        string.Create(CultureInfo.InvariantCulture, $"{Math.Round(p.X, 6) + 0:R},{Math.Round(p.Y, 6) + 0:R},{Math.Round(p.Z, 6) + 0:R}");
}

/// <summary>Shared geometry traversal intentionally excludes opening decoration.</summary>
internal static partial class DoorGeometryFilter
{
#if false // IsDoor and Exclude: the same members stand in DoorGeometryFilter.cs, which the build takes.
    internal static bool IsDoor(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;
    internal static bool Exclude(Element owner, GeometryObject geometry)
    {
        if (!IsDoor(owner)) return false;
        string? Name(GeometryObject g) => (owner.Document.GetElement(g.GraphicsStyleId) as GraphicsStyle)?.GraphicsStyleCategory?.Name;
        if (DoorGeometryRules.IsNonPhysical(Name(geometry))) return true;
        // Families may report decorative faces as GeometryInstance rather than
        // Solid/Mesh. Do not exclude an entire instance; many valid door families
        // instantiate body/hardware components through this same node type.
        // FaceArray is a selectable wrapper, not IEnumerable<Face>; enumerate its contents.
        if (geometry is Solid s && s.Faces.Size > 0)
        {
            // A solid counts as non-physical only when every face belongs to a swing or clearance
            // category.
            bool[] faces = [.. s.Faces.Cast<Face>().Select(f => DoorGeometryRules.IsNonPhysical(Name(f)))];
            if (faces.All(x => x)) return true;
            // Do not arbitrarily discard genuine components when a family
            // combines a room separator and physical solid in one Solid.
            if (faces.Any(x => x)) throw new InvalidOperationException("Door contains mixed physical and swing/clearance faces in one solid. Separate these family subcategories or exclude the door before printing.");
        }
        return false;
    }
#endif
    internal static Bounds PhysicalBounds(Element door)
    {
        List<Solid> solids = CurtainRemodeler.Read(door);
        try
        {
            var corners = new List<XYZ>();
            foreach (Solid s in solids)
            {
                using BoundingBoxXYZ b = s.GetBoundingBox();
                corners.AddRange(RevitBounds.Corners(b));
            }
            // An empty corner list means only swing or clearance geometry was found, so there are
            // no bounds to report.
            return corners.Count == 0 ? throw new InvalidOperationException("Door has no physical solid bounds after removing swing and clearance geometry.") : RevitBounds.BoundsOf(corners);
        }
        finally { foreach (Solid s in solids) s.Dispose(); }
    }
}
