/*
 * Turns the included, non-site elements of a Revit document into an ExteriorInput of triangle
 * meshes, recessed openings, issues and consumed element ids. Curtain panels in scope become
 * recesses from their grid cell outlines, doors and windows in ordinary walls become recesses from
 * the host's exterior face, and other elements are triangulated from their solids. All geometry is
 * shifted by the minimum corner of the combined bounding boxes and scaled by the shared factor,
 * which the local Opening and Pt functions also use. A failure on one element becomes an issue and
 * capture continues; only cancellation stops it.
 */
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

internal static class ExteriorCapture
{
    public static ExteriorInput Read(Document doc, IReadOnlyList<ScopeDecision> scope, PrintProfile profile, Action<string> progress)
    {
        ScopeRules.Validate(scope);
        // Model feet to output units at the profile scale: at scale 100 the factor is 3.048, so a
        // 10 ft wall becomes 30.48.
        double factor = 304.8 / profile.Scale;
        // Keyed by element id; duplicate ids in scope make ToDictionary throw, and ids with no
        // element are dropped.
        var elements = scope.Where(s => s.Choice == ScopeChoice.Include && !s.IsSite)
            .Select(s => doc.GetElement(new ElementId(s.ElementId))).Where(e => e != null).ToDictionary(e => e.Id.Value);
        var wallPanels = new Dictionary<long, Wall>();
        // Maps each in-scope panel id to its curtain wall. If two walls list the same panel, the
        // later one wins.
        foreach (Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.CurtainGrid != null))
            foreach (ElementId panel in wall.CurtainGrid.GetPanelIds())
                if (elements.ContainsKey(panel.Value)) wallPanels[panel.Value] = wall;
        var meshes = new List<EnvelopeMesh>();
        var openings = new List<EnvelopeOpening>();
        var issues = new List<ExteriorIssue>();
        var consumed = new List<long>();
        // Elements with no model bounding box are dropped by OfType, so they do not affect the
        // origin.
        Bounds[] boundsValues = elements.Values.Select(e => { using var b = e.get_BoundingBox(null); return b == null ? null : RevitBounds.BoundsOf(RevitBounds.Corners(b)); }).OfType<Bounds>().ToArray();
        if (boundsValues.Length == 0) throw new InvalidOperationException("No architectural bounds.");
        Bounds union = Bounds.Union(boundsValues);
        // The minimum corner of the union becomes the shared origin for all meshes and opening
        // centres.
        XYZ origin = new(union.MinX, union.MinY, union.MinZ);
        foreach (Element e in elements.Values)
        {
            progress($"Exterior capture: {e.Id.Value} {e.Name}");
            // Curtain walls produce no geometry themselves; their in-scope panels are handled one
            // by one below.
            if (e is Wall wall && wall.CurtainGrid != null) continue;
            // Mullions are marked consumed without emitting geometry.
            if (e.Category?.Id.Value == (long)BuiltInCategory.OST_CurtainWallMullions)
            {
                consumed.Add(e.Id.Value);
                continue;
            }
            // This try covers only panels of known curtain walls. A non-glazing panel leaves the
            // block and falls through to the solid path.
            if (wallPanels.TryGetValue(e.Id.Value, out Wall? panelWall)) try
            {
                bool ambiguous = false;
                bool glazing;
                try { glazing = CurtainRemodeler.IsGlazing(e); }
                catch (RepresentationReviewException) { glazing = true; ambiguous = true; }
                if (glazing)
                {
                    if (e is not Panel panel) throw new InvalidOperationException("Curtain infill is not a supported system panel.");
                    ElementId row = ElementId.InvalidElementId, column = ElementId.InvalidElementId;
                    // The panel's row and column grid lines select the cell whose outline becomes
                    // the recess.
                    panel.GetRefGridLines(ref row, ref column);
                    using CurtainCell cell = panelWall.CurtainGrid.GetCell(row, column);
                    if (cell.CurveLoops.Size != 1) throw new InvalidOperationException("Curtain cell has multiple boundaries.");
                    using CurveLoop source = new();
                    foreach (Curve curve in cell.CurveLoops[0]) source.Append(curve);
                    XYZ[] corners = CurtainRemodeler.Rectangle(source);
                    // The normal comes from two rectangle edges and is flipped to agree with the
                    // wall's Orientation.
                    XYZ normal = (corners[1] - corners[0]).CrossProduct(corners[3] - corners[0]).Normalize();
                    if (normal.DotProduct(panelWall.Orientation) < 0) normal = -normal;
                    // Only vertical cells are supported, so the normal must have no vertical
                    // component.
                    if (Math.Abs(normal.Z) > 1e-7) throw new InvalidOperationException("Sloped curtain cell requires detailed mode.");
                    // The depth is the wall width or the nozzle width converted back to model
                    // feet, whichever is larger: nozzle 0.4 at scale 100 gives 0.131 ft.
                    openings.Add(Opening(e, corners, normal, Math.Max(panelWall.Width, profile.Nozzle * profile.Scale / 304.8), ambiguous, ambiguous ? "Panel material is ambiguous. Approval treats this cell as recessed glazing." : "Curtain cell outline retained as a recess."));
                    consumed.Add(e.Id.Value);
                    continue;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The element yields no mesh; the issue carries the exception message and tells
                // the user how to resolve it.
                issues.Add(new ExteriorIssue("UnsupportedCurtainCell", new[] { e.Id.Value }, ex.Message + " Exclude this element in scope review or use detailed mode.", true));
                continue;
            }
            if (e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors || e.Category?.Id.Value == (long)BuiltInCategory.OST_Windows)
            {
                try
                {
                    FamilyInstance fi = e as FamilyInstance ?? throw new InvalidOperationException("Opening does not have a supported wall host.");
                    if (fi.Host is not Wall host || host.CurtainGrid != null) throw new InvalidOperationException("Opening does not have a supported wall host.");
                    // The host must expose exactly one exterior side face, and it must be planar
                    // with a horizontal normal.
                    var sideFaceReferences = HostObjectUtils.GetSideFaces(host, ShellLayerType.Exterior);
                    if (sideFaceReferences.Count != 1 || host.GetGeometryObjectFromReference(sideFaceReferences[0]) is not PlanarFace face || Math.Abs(face.FaceNormal.Z) > 1e-7)
                    { throw new InvalidOperationException("Host needs one upright planar facade."); }
                    using BoundingBoxXYZ? box = e.get_BoundingBox(null);
                    if (box == null) throw new InvalidOperationException("Opening placement unavailable.");
                    // The reference point starts as the bounding box centre in model coordinates;
                    // doors replace it with the centre of their physical leaf bounds.
                    XYZ point = (box.Transform.OfPoint(box.Min) + box.Transform.OfPoint(box.Max)) * .5;
                    if (DoorGeometryFilter.IsDoor(e))
                    {
                        Bounds leaf = DoorGeometryFilter.PhysicalBounds(e);
                        point = new XYZ((leaf.MinX + leaf.MaxX) / 2, (leaf.MinY + leaf.MaxY) / 2, (leaf.MinZ + leaf.MaxZ) / 2);
                    }
                    XYZ[]? best = null; double bestDistance = double.MaxValue;
                    // Loop size is the unsigned area measured against the facade normal.
                    double Area(CurveLoop l) => Math.Abs(ExteriorCapture.Area(l, face.FaceNormal));
                    double Param(BuiltInParameter id)
                    {
                        foreach (Element owner in new Element[] { fi, fi.Symbol })
                        {
                            // The instance is checked before its type, and the first positive
                            // length parameter wins.
                            Parameter p = owner.get_Parameter(id); if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
                        }
                        throw new InvalidOperationException("Opening dimensions unavailable.");
                    }
                    IList<CurveLoop> loops = face.GetEdgesAsCurveLoops();
                    try
                    {
                        // Sorted by descending area, the largest loop is skipped as the outer
                        // boundary. Loops that are not rectangles are skipped by the inner catch.
                        foreach (CurveLoop loop in loops.OrderByDescending(Area).Skip(1)) // outer loop may be unmodeled wall surface
                        {
                            XYZ[] corners; try { corners = CurtainRemodeler.Rectangle(loop); } catch { continue; }
                            // Distance from the loop's corner centroid to the reference point; the
                            // nearest rectangular hole becomes the recess.
                            double d = (corners.Aggregate(XYZ.Zero, (a, b) => a + b) / 4 - point).GetLength();
                            if (d < bestDistance) { best = corners; bestDistance = d; }
                        }
                        // Falls back to nominal size when no hole matched or the nearest is
                        // farther than the box diagonal, e.g. a 3×0.5×7 ft box allows about 7.63
                        // ft.
                        bool reviewCut = best == null || bestDistance > (box.Max - box.Min).GetLength();
                        if (reviewCut)
                        {
                            double width = Param(BuiltInParameter.FAMILY_WIDTH_PARAM);
                            double height = Param(BuiltInParameter.FAMILY_HEIGHT_PARAM);
                            XYZ right = XYZ.BasisZ.CrossProduct(face.FaceNormal).Normalize();
                            // The insertion point is raised by half the height to get the opening
                            // centre.
                            XYZ center = (fi.Location as LocationPoint ?? throw new InvalidOperationException("Opening insertion point unavailable.")).Point + XYZ.BasisZ * height / 2;
                            // Projects the centre onto the facade plane along the face normal.
                            center -= face.FaceNormal * ((center - face.Origin).DotProduct(face.FaceNormal));
                            // Corners run bottom-left, bottom-right, top-right, top-left along the
                            // facade's right direction.
                            best = new[] { center - right * width / 2 - XYZ.BasisZ * height / 2, center + right * width / 2 - XYZ.BasisZ * height / 2, center + right * width / 2 + XYZ.BasisZ * height / 2, center - right * width / 2 + XYZ.BasisZ * height / 2 };
                        }
                        openings.Add(Opening(e, best!, face.FaceNormal, host.Width, reviewCut, reviewCut ? "Host cut loop unavailable. Recess uses nominal opening size at the insertion point projected onto the facade; verify alignment." : "Recess follows the host opening boundary."));
                        consumed.Add(e.Id.Value);
                        continue;
                    }
                    finally { foreach (CurveLoop loop in loops) loop.Dispose(); }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    issues.Add(new ExteriorIssue("UnsupportedOpening", new[] { e.Id.Value }, ex.Message + " Exclude this element in scope review or use detailed mode.", true));
                    continue;
                }
            }
            List<Solid>? solids = null;
            try
            {
                // Read failures become an empty list so the fallbacks below still run.
                try { solids = CurtainRemodeler.Read(e); }
                catch (Exception ex) when (ex is not OperationCanceledException) { solids = new List<Solid>(); }
                if (solids.Count == 0 && e is FamilyInstance fi) solids = ExtractOriginalSolids(fi);
                if (solids.Count == 0)
                {
                    bool hostElement = e is Wall || e is Floor || e is RoofBase || e is Ceiling || e.Category?.Id.Value == (long)BuiltInCategory.OST_Walls || e.Category?.Id.Value == (long)BuiltInCategory.OST_Floors || e.Category?.Id.Value == (long)BuiltInCategory.OST_Roofs || e.Category?.Id.Value == (long)BuiltInCategory.OST_Ceilings;
                    bool column = e.Category?.Id.Value == (long)BuiltInCategory.OST_Columns || e.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns;
                    // The box approximation applies only to columns that are not also host
                    // elements; any other element without solids fails here.
                    if (hostElement || !column) throw new InvalidOperationException("No closed source solids.");
                    using BoundingBoxXYZ? box = e.get_BoundingBox(null);
                    // The box must be finite and wider than 1e-5 ft on every axis, otherwise no
                    // approximation is made.
                    if (box != null && double.IsFinite(box.Min.X) && double.IsFinite(box.Min.Y) && double.IsFinite(box.Min.Z) && double.IsFinite(box.Max.X) && double.IsFinite(box.Max.Y) && double.IsFinite(box.Max.Z) && box.Max.X - box.Min.X > 1e-5 && box.Max.Y - box.Min.Y > 1e-5 && box.Max.Z - box.Min.Z > 1e-5)
                    {
                        // Min and Max are in the box's local frame, so the footprint is built
                        // there and placed by box.Transform.
                        XYZ p0 = new(box.Min.X, box.Min.Y, box.Min.Z), p1 = new(box.Max.X, box.Min.Y, box.Min.Z), p2 = new(box.Max.X, box.Max.Y, box.Min.Z), p3 = new(box.Min.X, box.Max.Y, box.Min.Z);
                        using CurveLoop loop = new();
                        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(new[] { p0, p1, p2, p3 }[i], new[] { p0, p1, p2, p3 }[(i + 1) % 4]));
                        Solid slab = GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, box.Max.Z - box.Min.Z);
                        if (slab != null)
                        {
                            using (slab) solids.Add(SolidUtils.CreateTransformed(slab, box.Transform));
                            // Recorded with its flag false, unlike the failure issues, while the
                            // approximated solid is still meshed.
                            issues.Add(new ExteriorIssue("ApproximateBounds", new[] { e.Id.Value }, "Source solid unavailable for " + (column ? "column" : e.Category?.Name ?? "element") + ". Approximated from finite Revit bounds; requires review.", false));
                        }
                    }
                    if (solids.Count == 0) throw new InvalidOperationException("No closed source solids.");
                }
                using Transform translation = Transform.CreateTranslation(-origin);
                foreach (Solid solid in solids)
                {
                    using Solid moved = SolidUtils.CreateTransformed(solid, translation);
                    var triangles = RevitPrintGeometry.Triangulate(moved, factor);
                    meshes.Add(new EnvelopeMesh(new[] { e.Id.Value }, triangles));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                issues.Add(new ExteriorIssue("SourceGeometry", new[] { e.Id.Value }, ex.Message, true));
            }
            finally { foreach (Solid solid in solids ?? []) solid.Dispose(); }
        }
        // Same shift-then-scale as the meshes: a point 2 ft above the origin at factor 3.048 gets
        // Z 6.096.
        Point3 Pt(XYZ p) => new((p.X - origin.X) * factor, (p.Y - origin.Y) * factor, (p.Z - origin.Z) * factor);
        EnvelopeOpening Opening(Element e, XYZ[] corners, XYZ n, double depth, bool review, string explanation)
        {
            // The normal is flattened to horizontal so right and up stay orthogonal to it.
            n = new XYZ(n.X, n.Y, 0).Normalize();
            XYZ center = corners.Aggregate(XYZ.Zero, (a, b) => a + b) / corners.Length;
            XYZ right = XYZ.BasisZ.CrossProduct(n).Normalize();
            // Corner offsets from the centroid along the facade's right direction and vertically.
            double[] xs = corners.Select(p => (p - center).DotProduct(right)).ToArray();
            double[] zs = corners.Select(p => p.Z - center.Z).ToArray();
            // Every corner must lie in the plane through the centroid within 1e-5 ft.
            if (corners.Any(p => Math.Abs((p - center).DotProduct(n)) > 1e-5)) throw new InvalidOperationException("Opening boundary is not planar.");
            double width = xs.Max() - xs.Min(), height = zs.Max() - zs.Min();
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Opening has no area.");
            const double tolerance = 1e-5;
            // Each corner must sit on both a horizontal and a vertical extreme, which rejects
            // rotated or skewed quadrilaterals.
            if (corners.Any(p =>
            {
                double r = (p - center).DotProduct(right), u = p.Z - center.Z;
                return Math.Min(Math.Abs(r - xs.Min()), Math.Abs(r - xs.Max())) > tolerance || Math.Min(Math.Abs(u - zs.Min()), Math.Abs(u - zs.Max())) > tolerance;
            })) throw new InvalidOperationException("Opening is not an upright rectangle.");
            // Centre and sizes are scaled; the direction vectors are passed unscaled.
            return new EnvelopeOpening(e.Id.Value, Pt(center), ToPoint(right), new Point3(0, 0, 1), ToPoint(n), width * factor, height * factor, depth * factor, review, explanation);
        }
        // The origin is returned in millimetres, unshifted and without the profile scale.
        return new ExteriorInput(meshes, openings, issues, consumed, new Point3(origin.X * 304.8, origin.Y * 304.8, origin.Z * 304.8));
    }

    // Returned bodies own their own solid cores; the caller disposes them.
    private static List<Solid> ExtractOriginalSolids(FamilyInstance fi)
    {
        // Holds every transformed copy made so far, so the catch can dispose them on failure.
        var result = new List<Solid>();
        try
        {
            using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
            using GeometryElement? original = fi.GetOriginalGeometry(options);
            if (original != null)
            {
                // Original geometry is in family coordinates; the total transform places it in the
                // model.
                Transform instanceTransform = fi.GetTotalTransform();
                void Visit(GeometryElement items)
                {
                    foreach (var obj in items)
                    {
                        // Empty or zero-volume solids are ignored.
                        if (obj is Solid s && s.Faces.Size > 0 && Math.Abs(s.Volume) > 1e-9)
                        {
                            result.Add(SolidUtils.CreateTransformed(s, instanceTransform));
                        }
                        else if (obj is GeometryInstance gi)
                        {
                            using GeometryElement? instance = gi.GetInstanceGeometry();
                            // Nested instances are walked recursively, and their solids get the
                            // same outer transform.
                            if (instance != null) Visit(instance);
                        }
                    }
                }
                try { Visit(original); }
                finally { instanceTransform.Dispose(); }
            }
            return result;
        }
        catch
        {
            // Any failure disposes the partial results and returns an empty list, sending the
            // caller to the column fallback or an issue.
            foreach (Solid s in result) s.Dispose();
            return new List<Solid>();
        }
    }

    private static double Area(CurveLoop loop, XYZ normal)
    {
        // Only each curve's start point is used, so arcs count as straight chords.
        XYZ[] points = loop.Select(c => c.GetEndPoint(0)).ToArray();
        double sum = 0;
        // Shoelace sum projected on the normal; a unit square in XY with normal Z sums to 2,
        // giving area 1. The sign follows loop direction.
        for (int i = 0; i < points.Length; i++) sum += points[i].CrossProduct(points[(i + 1) % points.Length]).DotProduct(normal);
        return sum / 2;
    }

    /// <summary>
    /// Copies components with no shift or scaling, as used for direction vectors.
    /// </summary>
    internal static Point3 ToPoint(XYZ p) => new(p.X, p.Y, p.Z);
}
