/*
 * Gathers model elements from the host document's active 3D view, or from the current selection,
 * and from chosen loaded links. Each element is classed as site or building, tested against the
 * view's section box and recorded both in a keyed map and as a scope decision. CollectScope drives
 * the run: it clears the caller's map, scans host elements and adds curtain panels and mullions,
 * then passes selected link paths to CollectFromLinkDoc, which moves bounds into host coordinates
 * first. Link paths are the link instance id, or "parentId/nestedId" one level down, the same form
 * CollectLinkInstances builds.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

internal static class RevitSourceCollector
{
    /// <summary>
    /// Progress is reported every 200 scanned elements, so a 1,000 element scan reports at 200,
    /// 400, 600, 800 and 1,000.
    /// </summary>
    private const int progressInterval = 200;
    /// <summary>
    /// Revit lengths are in feet, and one foot is 304.8 mm, so a 10 ft bound becomes 3048 mm.
    /// </summary>
    private const double MillimetersPerFoot = 304.8;

    private static readonly HashSet<long> BuildingCategories = new()
    {
        (long)BuiltInCategory.OST_Walls, (long)BuiltInCategory.OST_CurtainWallPanels, (long)BuiltInCategory.OST_CurtainWallMullions,
        (long)BuiltInCategory.OST_Doors, (long)BuiltInCategory.OST_Windows, (long)BuiltInCategory.OST_Floors,
        (long)BuiltInCategory.OST_Roofs, (long)BuiltInCategory.OST_Stairs, (long)BuiltInCategory.OST_StairsRailing,
        (long)BuiltInCategory.OST_Ramps, (long)BuiltInCategory.OST_Furniture, (long)BuiltInCategory.OST_Casework,
        (long)BuiltInCategory.OST_GenericModel,
    };
    /// <summary>
    /// Elements in these categories count as site without any name check; IsSiteNamed also catches
    /// other categories by name.
    /// </summary>
    private static readonly HashSet<long> SiteCategories = new()
    {
        (long)BuiltInCategory.OST_Topography, (long)BuiltInCategory.OST_Roads, (long)BuiltInCategory.OST_RoadGuardrails,
        (long)BuiltInCategory.OST_Site, (long)BuiltInCategory.OST_Planting, (long)BuiltInCategory.OST_Parking,
        (long)BuiltInCategory.OST_PlantingIrrigation,
    };
    /// <summary>
    /// IsSiteDetail accepts these categories outright, before any name test.
    /// </summary>
    private static readonly HashSet<long> SiteDetailCategories = new()
    {
        (long)BuiltInCategory.OST_Retaining, (long)BuiltInCategory.OST_FlexPipeCurves,
        (long)BuiltInCategory.OST_ElectricalCircuit, (long)BuiltInCategory.OST_PlumbingFixtures,
        (long)BuiltInCategory.OST_LightingFixtures, (long)BuiltInCategory.OST_MechanicalEquipment,
        (long)BuiltInCategory.OST_MechanicalEquipmentSet, (long)BuiltInCategory.OST_ElectricalEquipment,
    };
    /// <summary>
    /// Matches a case-insensitive substring anywhere in the joined names, so a type named "Basic
    /// Wall" matches on "wall".
    /// </summary>
    private static readonly Regex SiteDetailName = new("tree|shrub|plant|grass|sod|mulch|retain|wall|fence|gate|bench|planter|pole|lamp|sign|stair|ramp|step|entourage", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Returns true for a detail category; otherwise the names must match and the element must be
    /// site, or be a generic model, floor or wall. For example, a non-site floor typed "Planter
    /// Slab" qualifies, but the same name on a roof does not.
    /// </summary>
    public static bool IsSiteDetail(Element e, bool isSite)
    {
        // An element with no category gets id 0, which is in none of the sets.
        var categoryId = e.Category?.Id.Value ?? 0L;
        if (SiteDetailCategories.Contains(categoryId)) return true;
        var type = e.Document.GetElement(e.GetTypeId());
        // A family instance takes its family name from its symbol, and other elements take it from
        // their type's FamilyName, or an empty string when there is none.
        var family = e is FamilyInstance fi ? fi.Symbol.Family.Name : (type as ElementType)?.FamilyName ?? "";
        var matched = SiteDetailName.IsMatch($"{family} {type?.Name} {e.Name}");
        return matched && (isSite || categoryId is (long)BuiltInCategory.OST_GenericModel or (long)BuiltInCategory.OST_Floors or (long)BuiltInCategory.OST_Walls);
    }

    /// <summary>
    /// Builds one model per link placed in the host, each with its directly nested links as
    /// children. The children are given null children, so only one level of nesting is reported.
    /// </summary>
    public static List<LinkInstanceModel> CollectLinkInstances(Document hostDoc)
    {
        var result = new List<LinkInstanceModel>();

        foreach (var link in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linkType = hostDoc.GetElement(link.GetTypeId()) as RevitLinkType;
            var linkName = linkType?.Name ?? "Linked Model";
            var instanceName = link.Name;
            var instanceId = link.Id.Value.ToString();

            var linkedDoc = link.GetLinkDocument();

            var isLoaded = linkedDoc != null;
            // A missing link document is reported as unloaded when Revit says the type is not
            // loaded; otherwise it is reported as file not found.
            var missingReason = isLoaded ? null
                : linkType != null && !RevitLinkType.IsLoaded(hostDoc, linkType.Id) ? "Link is unloaded in Revit" : "Linked document file not found or inaccessible";

            var totalTransform = link.GetTotalTransform();
            var matrix = ToMatrix4(totalTransform);

            var children = new List<LinkInstanceModel>();
            if (isLoaded && linkedDoc != null)
            {
                foreach (var nested in new FilteredElementCollector(linkedDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    var nestedType = linkedDoc.GetElement(nested.GetTypeId()) as RevitLinkType;
                    var nestedName = nestedType?.Name ?? "Nested Model";
                    var nestedInstance = nested.Name;
                    // The "parent/nested" id is the same path CollectScope looks for in the
                    // selected link paths.
                    var nestedInstanceId = $"{instanceId}/{nested.Id.Value}";

                    var nestedDoc = nested.GetLinkDocument();
                    var nestedIsLoaded = nestedDoc != null;
                    var nestedMissing = nestedIsLoaded ? null
                        : nestedType != null && !RevitLinkType.IsLoaded(linkedDoc, nestedType.Id) ? "Nested link is unloaded" : "Nested link file not found";

                    // The nested transform is applied first and the parent's second, so the matrix
                    // maps the nested link's coordinates into host coordinates.
                    var nestedTransform = totalTransform.Multiply(nested.GetTotalTransform());
                    var nestedMatrix = ToMatrix4(nestedTransform);

                    children.Add(new LinkInstanceModel(nested.Id.Value, nestedName, nestedInstance, nestedInstanceId, nestedIsLoaded, nestedMissing, nestedMatrix, null));
                }
            }

            result.Add(new LinkInstanceModel(link.Id.Value, linkName, instanceName, instanceId, isLoaded, missingReason, matrix, children));
        }

        return result;
    }

    /// <summary>
    /// Copies the basis vectors unchanged as the first three columns and scales only the origin
    /// from feet to millimeters. An origin X of 10 ft becomes 3048.
    /// </summary>
    public static Matrix4 ToMatrix4(Transform t)
    {
        const double toMillimeters = 304.8;
        return new Matrix4(
            t.BasisX.X, t.BasisY.X, t.BasisZ.X, t.Origin.X * toMillimeters,
            t.BasisX.Y, t.BasisY.Y, t.BasisZ.Y, t.Origin.Y * toMillimeters,
            t.BasisX.Z, t.BasisY.Z, t.BasisZ.Z, t.Origin.Z * toMillimeters);
    }

    /// <summary>
    /// Returns decisions in scan order and sets combinedBounds in millimeters. resolvedMap is
    /// cleared first, so it holds only this run's elements, keyed by source identity.
    /// </summary>
    public static List<ScopeDecision> CollectScope(Document hostDoc, View3D activeView, IReadOnlyList<ElementId> selectedIds, SourceScopeDraft draft, Dictionary<string, SourceResolvedElement> resolvedMap, out Bounds combinedBounds, Action<string>? progress = null)
    {
        resolvedMap.Clear();
        var decisions = new List<ScopeDecision>();
        var allBounds = new List<Bounds>();
        // Selection mode needs both the InModelSelection extent mode and a non-empty selection;
        // with nothing selected, the view is used.
        var selectionMode = draft.ExtentMode == GeometryExtentMode.InModelSelection && selectedIds.Count > 0;
        Bounds? activeClip = null;
        // The section box clips only outside selection mode, and it stays in feet, because element
        // bounds are tested before they are converted to millimeters.
        if (!selectionMode && activeView.IsSectionBoxActive)
            using (var box = activeView.GetSectionBox())
                activeClip = ReplacementFactory.BoundsOf(ReplacementFactory.Corners(box));
        // Collects the selected ids or the elements visible in the view, keeping only instances in
        // model categories.
        var documentElements = (selectionMode ? new FilteredElementCollector(hostDoc, selectedIds.ToList()) : new FilteredElementCollector(hostDoc, activeView.Id))
            .WhereElementIsNotElementType().Where(static e => e.Category?.CategoryType == CategoryType.Model).ToList();
        var documentKeys = documentElements.Select(static e => e.Id.Value).ToHashSet();
        // ToArray takes a snapshot because panels and mullions are appended to documentElements
        // inside the loop. HashSet.Add returns false for ids already present, which prevents
        // duplicates.
        foreach (var wall in documentElements.OfType<Wall>().Where(static w => w.CurtainGrid != null).ToArray())
            foreach (var subId in wall.CurtainGrid!.GetPanelIds().Concat(wall.CurtainGrid.GetMullionIds()))
                if (documentKeys.Add(subId.Value) && hostDoc.GetElement(subId) is { } subElement)
                    documentElements.Add(subElement);
        var scanned = 0;
        foreach (var element in documentElements)
        {
            // The pre-increment makes the count 1-based, so the 200th element triggers the first
            // report.
            if (++scanned % progressInterval == 0) progress?.Invoke($"Finding architectural elements {scanned:N0} / {documentElements.Count:N0}");
            var categoryId = element.Category?.Id.Value ?? 0L;
            var isSite = SiteCategories.Contains(categoryId) || IsSiteNamed(element);
            // && binds tighter than ||, so site elements are skipped when site is excluded and
            // building elements when building is excluded.
            if (isSite && !draft.IncludeSite || !isSite && !draft.IncludeBuilding) continue;
            // A null view asks for the model bounding box; elements without one are dropped
            // entirely, with no decision.
            using var box = element.get_BoundingBox(null);
            if (box is null) continue;
            var bounds = ReplacementFactory.BoundsOf(ReplacementFactory.Corners(box));
            if (activeClip != null && !Intersects(bounds, activeClip)) continue;
            // Re-adding the same key overwrites the map entry, while the decision list still
            // grows.
            var key = SourceIdentity.Host(element.Id.Value, hostDoc.Title).ToString();
            var isDrainage = categoryId == (long)BuiltInCategory.OST_Topography || categoryId == (long)BuiltInCategory.OST_Toposolid;
            // Only site elements can be details, and only when they are hardscape or pass the
            // paving test.
            var isDetail = isSite && (categoryId == (long)BuiltInCategory.OST_Hardscape || IsPaving(element));
            resolvedMap[key] = new SourceResolvedElement(element, hostDoc, Transform.Identity, key, isSite, "", isDrainage);
            var decision = ArchitectureScope.Describe(element, hostDoc.Title, "", "", isSite, isDetail);
            decisions.Add(decision);
            // Only Replace decisions widen the combined extent, and those bounds are scaled to
            // millimeters first.
            if (decision.Choice == ScopeChoice.Replace)
                allBounds.Add(new Bounds(bounds.MinX * MillimetersPerFoot, bounds.MinY * MillimetersPerFoot, bounds.MinZ * MillimetersPerFoot, bounds.MaxX * MillimetersPerFoot, bounds.MaxY * MillimetersPerFoot, bounds.MaxZ * MillimetersPerFoot));
        }
        // Links are scanned only when the selected path list is non-null and non-empty.
        if (draft.SelectedLinkInstancePaths?.Count > 0)
        {
            var selectedPaths = draft.SelectedLinkInstancePaths.ToHashSet();
            foreach (var link in new FilteredElementCollector(hostDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
            {
                var linkId = link.Id.Value.ToString();
                var linkDoc = link.GetLinkDocument();
                // An unloaded link is skipped together with all its nested links.
                if (linkDoc == null) continue;
                var transform = link.GetTotalTransform();
                // Nested links are still walked when the parent is not selected, so a nested link
                // can be collected by itself.
                if (selectedPaths.Contains(linkId)) CollectFromLinkDoc(linkDoc, transform, linkId, link.Name, draft, activeClip, resolvedMap, decisions, allBounds, progress);
                foreach (var nestedLink in new FilteredElementCollector(linkDoc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
                {
                    var nestedLinkId = $"{linkId}/{nestedLink.Id.Value}";
                    if (!selectedPaths.Contains(nestedLinkId)) continue;
                    var nestedDoc = nestedLink.GetLinkDocument();
                    if (nestedDoc == null) continue;
                    var nestedTransform = transform.Multiply(nestedLink.GetTotalTransform());
                    CollectFromLinkDoc(nestedDoc, nestedTransform, nestedLinkId, nestedLink.Name, draft, activeClip, resolvedMap, decisions, allBounds, progress);
                }
            }
        }
        // With no Replace decisions the result is a zero-size box at the origin.
        combinedBounds = allBounds.Count > 0 ? Bounds.Union(allBounds) : new Bounds(0, 0, 0, 0, 0, 0);
        return decisions;
    }

    /// <summary>
    /// Scans every model element in the link document rather than only those in the host view.
    /// Clipping uses bounds already moved into host coordinates.
    /// </summary>
    private static void CollectFromLinkDoc(Document linkDoc, Transform transform, string linkPath,
        string instanceName, SourceScopeDraft draft, Bounds? clip, Dictionary<string, SourceResolvedElement> resolvedMap,
        List<ScopeDecision> decisions, List<Bounds> allBounds, Action<string>? progress)
    {
        var elements = new FilteredElementCollector(linkDoc).WhereElementIsNotElementType().Where(e =>
            e.Category?.CategoryType == CategoryType.Model).ToList();
        var scanned = 0;
        foreach (var element in elements)
        {
            if (++scanned % progressInterval == 0) progress?.Invoke($"Reading {instanceName} {scanned:N0} / {elements.Count:N0}");
            var categoryId = element.Category?.Id.Value ?? 0L;
            var isSite = SiteCategories.Contains(categoryId) || IsSiteNamed(element);
            if (isSite && !draft.IncludeSite) continue;
            if (!isSite && !draft.IncludeBuilding) continue;
            using var box = element.get_BoundingBox(null);
            if (box is null) continue;
            // Transforming the corners and re-boxing them gives an axis-aligned box in host space;
            // for a rotated link this box is larger than the element.
            var corners = ReplacementFactory.Corners(box).Select(p => transform.OfPoint(p)).ToArray();
            var bounds = ReplacementFactory.BoundsOf(corners);
            if (clip != null && !Intersects(bounds, clip)) continue;

            // The key includes the link path, so one document placed twice yields distinct keys
            // and separate map entries.
            var key = SourceIdentity.Linked(linkDoc.Title, linkPath, element.Id.Value).ToString();
            var isDrainage = categoryId == (long)BuiltInCategory.OST_Topography || categoryId == (long)BuiltInCategory.OST_Toposolid;
            var isDetail = isSite && (categoryId == (long)BuiltInCategory.OST_Hardscape || IsPaving(element));
            resolvedMap[key] = new SourceResolvedElement(element, linkDoc, transform, key, isSite, linkPath, isDrainage);

            var decision = ArchitectureScope.Describe(element, linkDoc.Title, linkPath, instanceName, isSite, isDetail);
            decisions.Add(decision);

            if (decision.Choice == ScopeChoice.Replace)
                allBounds.Add(new Bounds(bounds.MinX * MillimetersPerFoot, bounds.MinY * MillimetersPerFoot, bounds.MinZ * MillimetersPerFoot, bounds.MaxX * MillimetersPerFoot, bounds.MaxY * MillimetersPerFoot, bounds.MaxZ * MillimetersPerFoot));
        }
    }

    /// <summary>
    /// Overlap is inclusive on all three axes, so boxes that only touch still intersect. Both boxes
    /// must be in the same units.
    /// </summary>
    private static bool Intersects(Bounds b, Bounds clip) =>
        b.MinX <= clip.MaxX && b.MaxX >= clip.MinX && b.MinY <= clip.MaxY && b.MaxY >= clip.MinY && b.MinZ <= clip.MaxZ && b.MaxZ >= clip.MinZ;

    /// <summary>
    /// Matches substrings of the category name, so any category whose name contains one of these
    /// words is treated as site.
    /// </summary>
    private static bool IsSiteNamed(Element e) => (e.Category?.Name ?? "").Contains("Site", StringComparison.OrdinalIgnoreCase)
        || (e.Category?.Name ?? "").Contains("Topography", StringComparison.OrdinalIgnoreCase) || (e.Category?.Name ?? "").Contains("Planting", StringComparison.OrdinalIgnoreCase)
        || (e.Category?.Name ?? "").Contains("Parking", StringComparison.OrdinalIgnoreCase) || (e.Category?.Name ?? "").Contains("Hardscape", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parking and road categories always count as paving; other elements count when the family and
    /// type names match SiteDetailName. The type name falls back to the element name when there is
    /// no type.
    /// </summary>
    private static bool IsPaving(Element e)
    {
        var type = e.Document.GetElement(e.GetTypeId());
        var family = e is FamilyInstance fi ? fi.Symbol.Family.Name : (type as ElementType)?.FamilyName ?? "";
        var typeName = type?.Name ?? e.Name;
        return e.Category?.Id.Value == (long)BuiltInCategory.OST_Parking || e.Category?.Id.Value == (long)BuiltInCategory.OST_Roads
            || SiteDetailName.IsMatch($"{family} {typeName}");
    }
}
