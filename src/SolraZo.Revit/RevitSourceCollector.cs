/*
 * Finds the model elements that feed a scope review: host elements from the active view or the
 * current selection, and elements from linked documents chosen by link path. Each element is
 * classed as site or building, filtered by the draft's toggles and an optional section-box clip,
 * and recorded twice: as a ScopeDecision for the review list and as a SourceResolvedElement keyed
 * by the same path in the caller's map. CollectLinkInstances builds the "instId" and
 * "instId/nestedId" paths that CollectScope later matches against SelectedLinkInstancePaths.
 * Bounds are tested in Revit's internal feet and reported in millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// Discovers source elements (host elements + linked-document elements) that pass
/// the SourceScopeDraft toggles. Returns a flat list of ScopeDecisions for the review UI.
/// </summary>
internal static class RevitSourceCollector
{
    /// <summary>
    /// Category ids are stored as long so they can be compared directly with Category.Id.Value.
    /// </summary>
    static readonly HashSet<long> BuildingCategories = new()
    {
        (long)BuiltInCategory.OST_Walls, (long)BuiltInCategory.OST_Floors,
        (long)BuiltInCategory.OST_Roofs, (long)BuiltInCategory.OST_Ceilings,
        (long)BuiltInCategory.OST_Doors, (long)BuiltInCategory.OST_Windows,
        (long)BuiltInCategory.OST_CurtainWallPanels, (long)BuiltInCategory.OST_CurtainWallMullions,
        (long)BuiltInCategory.OST_GenericModel, (long)BuiltInCategory.OST_Mass,
        (long)BuiltInCategory.OST_StairsRailing,
    };
    static readonly HashSet<long> SiteCategories = new()
    {
        (long)BuiltInCategory.OST_Site, (long)BuiltInCategory.OST_Topography,
        (long)BuiltInCategory.OST_Roads, (long)BuiltInCategory.OST_Parking,
        (long)BuiltInCategory.OST_Planting, (long)BuiltInCategory.OST_Entourage,
        (long)BuiltInCategory.OST_Hardscape,
    };
    static readonly HashSet<long> SiteDetailCategories = new()
    {
        (long)BuiltInCategory.OST_DetailComponents,
    };
    /// <summary>
    /// Case-insensitive substring match with no anchors, so any of these words inside a longer
    /// family or type name is a hit; "catch\s?basin" accepts the two words with or without one
    /// whitespace between them.
    /// </summary>
    static readonly Regex SiteDetailName = new(
        @"paver|pavement|surface|tactile|detectable|asphalt|stamped|planting|topsoil|tree|shrub|underdrain|catch\s?basin|grate|cleanout|parking|curb|sign|fence|bollard|retain|hardscape|landscape",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Detail Components always count as site detail; other elements need a keyword hit in their
    /// family, type or element name plus either the caller's isSite flag or a Generic Model, Floors
    /// or Walls category. Example: a wall whose type is named "Retaining Wall" returns true even
    /// when isSite is false.
    /// </summary>
    public static bool IsSiteDetail(Element e, bool isSite)
    {
        long catId = e.Category?.Id.Value ?? 0;
        if (SiteDetailCategories.Contains(catId)) return true;
        var type = e.Document.GetElement(e.GetTypeId());
        // Instances take the family name from their symbol; other elements read it from their
        // type, and the name is empty when there is no type.
        string fam = e is FamilyInstance fi ? fi.Symbol.Family.Name : (type as ElementType)?.FamilyName ?? "";
        bool text = SiteDetailName.IsMatch(fam + " " + type?.Name + " " + e.Name);
        return text && (isSite || catId == (long)BuiltInCategory.OST_GenericModel
            || catId == (long)BuiltInCategory.OST_Floors || catId == (long)BuiltInCategory.OST_Walls);
    }

    /// <summary>
    /// Lists each link instance in the host with its load state and host-space transform, plus one
    /// level of nested links; nested entries get null for their own children.
    /// </summary>
    public static List<LinkInstanceModel> CollectLinkInstances(Document hostDoc)
    {
        var result = new List<LinkInstanceModel>();
        foreach (RevitLinkInstance inst in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)))
        {
            var linkType = hostDoc.GetElement(inst.GetTypeId()) as RevitLinkType;
            string linkName = linkType?.Name ?? "Linked Model";
            string instName = inst.Name;
            long instId = inst.Id.Value;
            // The top-level path is just the instance id; nested paths append "/nestedId", the
            // format CollectScope matches against.
            string instPath = instId.ToString();
            var doc = inst.GetLinkDocument();
            bool loaded = doc != null;
            string? err = null;
            if (!loaded)
                err = linkType != null && !RevitLinkType.IsLoaded(hostDoc, linkType.Id) ? "Link is unloaded in Revit" : "Linked document file not found or inaccessible";
            var t = inst.GetTotalTransform();
            var matrix = ToMatrix4(t);
            var nested = new List<LinkInstanceModel>();
            if (loaded && doc is not null)
            {
                foreach (RevitLinkInstance nestedInst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)))
                {
                    var nestedType = doc.GetElement(nestedInst.GetTypeId()) as RevitLinkType;
                    string nLinkName = nestedType?.Name ?? "Nested Model";
                    string nInstName = nestedInst.Name;
                    long nInstId = nestedInst.Id.Value;
                    string nInstPath = $"{instPath}/{nInstId}";
                    bool nLoaded = nestedInst.GetLinkDocument() != null;
                    string? nErr = null;
                    if (!nLoaded)
                        nErr = nestedType != null && !RevitLinkType.IsLoaded(doc, nestedType.Id) ? "Nested link is unloaded" : "Nested link file not found";
                    // Composing the parent's total transform with the nested one maps nested
                    // coordinates straight into host space.
                    var nestedTransform = t.Multiply(nestedInst.GetTotalTransform());
                    nested.Add(new LinkInstanceModel(nInstId, nLinkName, nInstName, nInstPath, nLoaded, nErr, ToMatrix4(nestedTransform), null));
                }
            }
            result.Add(new LinkInstanceModel(instId, linkName, instName, instPath, loaded, err, matrix, nested));
        }
        return result;
    }

    /// <summary>
    /// Builds a row-major 3x4 matrix whose first three columns are the basis vectors and whose last
    /// column is the origin converted from feet to millimetres; the rotation part stays unscaled.
    /// </summary>
    public static Matrix4 ToMatrix4(Transform t) => new(
        t.BasisX.X, t.BasisY.X, t.BasisZ.X, t.Origin.X * 304.8,
        t.BasisX.Y, t.BasisY.Y, t.BasisZ.Y, t.Origin.Y * 304.8,
        t.BasisX.Z, t.BasisY.Z, t.BasisZ.Z, t.Origin.Z * 304.8);

    /// <summary>
    /// Clears and refills resolvedMap, so results from an earlier call do not survive.
    /// combinedBounds is the union of included elements in millimetres, or an all-zero box when
    /// nothing is included.
    /// </summary>
    public static List<ScopeDecision> CollectScope(Document hostDoc, View activeView,
        IReadOnlyList<ElementId> selectedIds, SourceScopeDraft draft,
        Dictionary<string, SourceResolvedElement> resolvedMap, out Bounds combinedBounds, BoundingBoxXYZ? cut = null,
        Action<string>? progress = null)
    {
        resolvedMap.Clear();
        var decisions = new List<ScopeDecision>();
        var allBounds = new List<Bounds>();

        // Selection mode applies only when something is selected; with an empty selection the
        // view's elements are used instead.
        bool useSelection = draft.ExtentMode == GeometryExtentMode.CurrentSelection && selectedIds.Count > 0;
        // The clip is taken from the section box only when not working from a selection, and stays
        // in feet to match the element bounds it is tested against.
        Bounds? clip = (!useSelection && cut is not null) ? RevitBounds.BoundsOf(RevitBounds.Corners(cut)) : null;

        var hostEls = (useSelection
            ? new FilteredElementCollector(hostDoc, selectedIds.ToList())
            : new FilteredElementCollector(hostDoc, activeView.Id))
            .WhereElementIsNotElementType()
            .Where(e => e.Category is not null && e.Category.CategoryType == CategoryType.Model)
            .ToList();
        // Tracks ids already collected so curtain panels and mullions that are already in the list
        // are not added twice.
        var included = hostEls.Select(e => e.Id.Value).ToHashSet();
        // The ToArray snapshot is needed because hostEls grows inside this loop, and a List cannot
        // be changed while it is being enumerated.
        foreach (var wall in hostEls.OfType<Wall>().Where(w => w.CurtainGrid is not null).ToArray())
        foreach (var subId in wall.CurtainGrid.GetPanelIds().Concat(wall.CurtainGrid.GetMullionIds()))
            if (included.Add(subId.Value) && hostDoc.GetElement(subId) is Element sub) hostEls.Add(sub);

        int hostCount = 0;
        foreach (var e in hostEls)
        {
            // Reports progress every 200 elements, e.g. at 200, 400 and 600.
            if (++hostCount % 200 == 0) progress?.Invoke($"Finding architectural elements {hostCount:N0} / {hostEls.Count:N0}");
            long catId = e.Category?.Id.Value ?? 0;
            // Site status comes from a known site category id or from a site-like word in the
            // category name.
            bool isSite = SiteCategories.Contains(catId) || IsSiteNamed(e);

            if (isSite && !draft.IncludeSite) continue;
            if (!isSite && !draft.IncludeBuilding) continue;

            using var bb = e.get_BoundingBox(null);
            if (bb is null) continue;
            var bounds = RevitBounds.BoundsOf(RevitBounds.Corners(bb));
            if (clip is not null && !Intersects(bounds, clip)) continue;

            string path = SourceIdentity.Host(e.Id.Value, hostDoc.Title).ToString();
            bool isTerrain = catId == (long)BuiltInCategory.OST_Topography || catId == (long)BuiltInCategory.OST_Toposolid;
            bool isPaving = isSite && (catId == (long)BuiltInCategory.OST_Hardscape || IsPaving(e));

            // Host elements use the identity transform and an empty link path; a repeated path
            // replaces the earlier entry.
            resolvedMap[path] = new SourceResolvedElement(e, hostDoc, Transform.Identity, path, isSite, "", isTerrain);

            var decision = ArchitectureScope.Describe(e, hostDoc.Title, "", "", isSite, isTerrain || isPaving);
            decisions.Add(decision);
            // Only elements the review marks as included widen the combined bounds, converted here
            // from feet to millimetres.
            if (decision.Choice == ScopeChoice.Include)
                allBounds.Add(new Bounds(bounds.MinX*304.8, bounds.MinY*304.8, bounds.MinZ*304.8,
                    bounds.MaxX*304.8, bounds.MaxY*304.8, bounds.MaxZ*304.8));
        }

        // Top-level and nested paths are checked separately, so a nested link is collected when
        // its own path is selected even if its parent's path is not, as long as the parent
        // document is loaded.
        if (draft.SelectedLinkInstancePaths is { Count: > 0 } selectedPaths)
        {
            var pathSet = selectedPaths.ToHashSet();
            foreach (RevitLinkInstance inst in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
            {
                long instId = inst.Id.Value;
                string instPath = instId.ToString();
                var linkDoc = inst.GetLinkDocument();
                if (linkDoc is null) continue;
                var t = inst.GetTotalTransform();

                if (pathSet.Contains(instPath))
                    CollectFromLinkDoc(linkDoc, t, instPath, inst.Name, draft, clip, resolvedMap, decisions, allBounds, progress);

                foreach (RevitLinkInstance nested in new FilteredElementCollector(linkDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
                {
                    string nestedPath = $"{instPath}/{nested.Id.Value}";
                    if (!pathSet.Contains(nestedPath)) continue;
                    var nLinkDoc = nested.GetLinkDocument();
                    if (nLinkDoc is null) continue;
                    var nestedTransform = t.Multiply(nested.GetTotalTransform());
                    CollectFromLinkDoc(nLinkDoc, nestedTransform, nestedPath, nested.Name, draft, clip, resolvedMap, decisions, allBounds, progress);
                }
            }
        }

        // Bounds.Union runs only on a non-empty list; otherwise a zero box is returned.
        combinedBounds = allBounds.Count > 0
            ? Bounds.Union(allBounds)
            : new Bounds(0, 0, 0, 0, 0, 0);

        // In section-box mode the result is cut down to the clip in millimetres, keeping the plain
        // union when Intersect gives null.
        if (draft.ExtentMode == GeometryExtentMode.SectionBox && clip is not null && allBounds.Count > 0)
            combinedBounds = combinedBounds.Intersect(new Bounds(clip.MinX*304.8, clip.MinY*304.8, clip.MinZ*304.8,
                clip.MaxX*304.8, clip.MaxY*304.8, clip.MaxZ*304.8)) ?? combinedBounds;

        return decisions;
    }

    /// <summary>
    /// Mirrors the host loop for one linked document, using the link's transform and path in
    /// identities, bounds and resolved entries.
    /// </summary>
    static void CollectFromLinkDoc(Document linkDoc, Transform transform, string linkPath, string instanceName,
        SourceScopeDraft draft, Bounds? clip, Dictionary<string, SourceResolvedElement> resolvedMap,
        List<ScopeDecision> decisions, List<Bounds> allBounds, Action<string>? progress)
    {
        var linkEls = new FilteredElementCollector(linkDoc).WhereElementIsNotElementType()
            .Where(e => e.Category is not null && e.Category.CategoryType == CategoryType.Model).ToList();
        int scanned = 0;
        foreach (var e in linkEls)
        {
            if (++scanned % 200 == 0) progress?.Invoke($"Reading {instanceName} {scanned:N0} / {linkEls.Count:N0}");
            long catId = e.Category?.Id.Value ?? 0;
            bool isSite = SiteCategories.Contains(catId) || IsSiteNamed(e);

            if (isSite && !draft.IncludeSite) continue;
            if (!isSite && !draft.IncludeBuilding) continue;

            using var bb = e.get_BoundingBox(null);
            if (bb is null) continue;
            // Transforming the corners and rebuilding the box gives a host-space axis-aligned box
            // that encloses a rotated link element.
            var corners = RevitBounds.Corners(bb).Select(p => transform.OfPoint(p)).ToArray();
            var bounds  = RevitBounds.BoundsOf(corners);
            if (clip is not null && !Intersects(bounds, clip)) continue;

            string path = SourceIdentity.Linked(linkDoc.Title, linkPath, e.Id.Value).ToString();
            bool isTerrain = catId == (long)BuiltInCategory.OST_Topography || catId == (long)BuiltInCategory.OST_Toposolid;
            bool isPaving = isSite && (catId == (long)BuiltInCategory.OST_Hardscape || IsPaving(e));

            resolvedMap[path] = new SourceResolvedElement(e, linkDoc, transform, path, isSite, linkPath, isTerrain);

            var decision = ArchitectureScope.Describe(e, linkDoc.Title, linkPath, instanceName, isSite, isTerrain || isPaving);
            decisions.Add(decision);
            if (decision.Choice == ScopeChoice.Include)
                allBounds.Add(new Bounds(bounds.MinX*304.8, bounds.MinY*304.8, bounds.MinZ*304.8,
                    bounds.MaxX*304.8, bounds.MaxY*304.8, bounds.MaxZ*304.8));
        }
    }

    /// <summary>
    /// Overlap test on all three axes, inclusive at the edges, so boxes that only touch faces still
    /// count as intersecting.
    /// </summary>
    static bool Intersects(Bounds b, Bounds clip) =>
        b.MinX <= clip.MaxX && b.MaxX >= clip.MinX &&
        b.MinY <= clip.MaxY && b.MaxY >= clip.MinY &&
        b.MinZ <= clip.MaxZ && b.MaxZ >= clip.MinZ;

    /// <summary>
    /// Case-insensitive substring test on the category name, so for example a category containing
    /// "Site" or "Parking" anywhere qualifies.
    /// </summary>
    static bool IsSiteNamed(Element e)
    {
        string cat = e.Category?.Name ?? "";
        return cat.Contains("Site", StringComparison.OrdinalIgnoreCase) ||
               cat.Contains("Topography", StringComparison.OrdinalIgnoreCase) ||
               cat.Contains("Planting", StringComparison.OrdinalIgnoreCase) ||
               cat.Contains("Parking", StringComparison.OrdinalIgnoreCase) ||
               cat.Contains("Hardscape", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Roads and Parking categories always count as paving; otherwise the family and type names are
    /// tested against the site-detail keywords.
    /// </summary>
    static bool IsPaving(Element e)
    {
        var type = e.Document.GetElement(e.GetTypeId());
        string fam = e is FamilyInstance fi ? fi.Symbol.Family.Name : (type as ElementType)?.FamilyName ?? "";
        // With no type element the element's own name stands in for the type name.
        string typ = type?.Name ?? e.Name;
        long catId = e.Category?.Id.Value ?? 0;
        return catId == (long)BuiltInCategory.OST_Roads || catId == (long)BuiltInCategory.OST_Parking ||
               SiteDetailName.IsMatch(fam + " " + typ);
    }
}
