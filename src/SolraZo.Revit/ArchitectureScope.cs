/*
 * Decides which Revit elements belong in an architectural print and turns the chosen ones into
 * measured models for the core analyzer. Describe gives each element a ScopeDecision with a
 * default choice from ScopeRules and a readable reason. Resolve validates the decisions and maps
 * the included ones back to elements, dropping the panels and mullions of any included curtain
 * wall. Analyze reads each element's bounding box and thickness, converts feet to millimetres and
 * hands the result to Analyzer. Each step has a host-document form keyed by element id and a
 * linked-source form keyed by a SourceIdentity string.
 */
using Autodesk.Revit.DB;
using SolraZo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
namespace SolraZo.Revit;
internal static class ArchitectureScope
{
    /// <summary>
    /// Membership in this set is passed to ScopeRules.Default as the first flag.
    /// </summary>
    static readonly HashSet<long> Architectural = new()
    {
        (long)BuiltInCategory.OST_Walls,(long)BuiltInCategory.OST_Floors,(long)BuiltInCategory.OST_Ceilings,
        (long)BuiltInCategory.OST_Windows,(long)BuiltInCategory.OST_Doors,(long)BuiltInCategory.OST_Stairs,
        (long)BuiltInCategory.OST_StairsRailing,(long)BuiltInCategory.OST_Roofs,(long)BuiltInCategory.OST_Site,
        (long)BuiltInCategory.OST_Topography,(long)BuiltInCategory.OST_CurtainWallPanels,
        (long)BuiltInCategory.OST_CurtainWallMullions,(long)BuiltInCategory.OST_Parts
    };
    public static ScopeDecision Describe(Element e, string docTitle = "", string linkInstancePath = "", string linkInstanceName = "",
                                           bool isSite = false, bool isTerrainOrPaving = false)
    {
        // The type may be missing. The family name comes from a FamilyInstance's symbol, else from
        // ElementType.FamilyName, else it is empty.
        Element? type = e.Document.GetElement(e.GetTypeId());
        string family = e is FamilyInstance f ? f.Symbol.Family.Name : type is ElementType t ? t.FamilyName ?? "" : "";
        string typeName = type?.Name ?? e.Name;
        // An element without a category gets 0, so it is neither architectural nor generic.
        long category = e.Category?.Id.Value ?? 0;
        bool generic = category == (long)BuiltInCategory.OST_GenericModel;
        ScopeChoice choice = ScopeRules.Default(
            Architectural.Contains(category),
            generic,
            family,
            typeName,
            isSite,
            isTerrainOrPaving);
        // For site elements the reason depends only on isTerrainOrPaving, not on the computed
        // choice.
        string reason = isSite
            ? (isTerrainOrPaving ? "Site: terrain / paving included by default" : "Site: planting, road or uncertain site element requires review")
            : choice switch
            {
                ScopeChoice.Include => "Architectural category",
                ScopeChoice.Review => "Generic Model: architectural purpose needs review",
                _ => "Furniture, equipment, accessory or unsupported category"
            };
        // The key is built from document title, link path and element id, the same parts Resolve
        // uses to rebuild curtain child keys.
        string key = new SourceIdentity(docTitle, linkInstancePath, e.Id.Value).ToString();
        // When no title is passed, the element's own document title is recorded.
        return new ScopeDecision(e.Id.Value, e.Category?.Name ?? "Unknown", family, typeName,
            choice, reason, UserOverride: false, EnclosureChoice: null, SourceKey: key, DocumentTitle: string.IsNullOrEmpty(docTitle) ? e.Document.Title : docTitle, LinkInstanceName: linkInstanceName,
            IsSite: isSite);
    }
    /// <summary>
    /// Host-document shortcut: empty title and link path, not site.
    /// </summary>
    public static ScopeDecision Describe(Element e) => Describe(e, "", "", "", false, false);
    public static List<Element> Resolve(Document doc, IReadOnlyList<ScopeDecision> decisions)
    {
        // The decision list is checked with ScopeRules before anything is looked up.
        ScopeRules.Validate(decisions);
        // Ids that no longer resolve are skipped. Duplicate included ids would make ToDictionary
        // throw.
        var wanted = decisions.Where(s => s.Choice == ScopeChoice.Include)
                              .Select(s => doc.GetElement(new ElementId(s.ElementId)))
                              .Where(e => e != null)
                              .ToDictionary(e => e!.Id.Value, e => e!);
        // ToArray takes a snapshot because the dictionary is modified inside the loop. The host
        // wall stays while its panels and mullions are removed, even if they were included on
        // their own.
        foreach (var wall in wanted.Values.OfType<Wall>().Where(w => w.CurtainGrid != null).ToArray())
        {
            foreach (var id in wall.CurtainGrid.GetPanelIds().Concat(wall.CurtainGrid.GetMullionIds()))
            {
                wanted.Remove(id.Value);
            }
        }
        return wanted.Values.ToList();
    }
    /// <summary>
    /// Linked-source form: included decisions are matched by Key against available, keys with no
    /// match are skipped, and a repeated key keeps the last match.
    /// </summary>
    public static List<SourceResolvedElement> Resolve(IReadOnlyList<ScopeDecision> decisions, IReadOnlyDictionary<string, SourceResolvedElement> available)
    {
        ScopeRules.Validate(decisions);
        var selected = new Dictionary<string, SourceResolvedElement>();
        foreach (var d in decisions.Where(s => s.Choice == ScopeChoice.Include))
            if (available.TryGetValue(d.Key, out var r)) selected[d.Key] = r;
        foreach (var host in selected.Values
                     .Where(r => r.Element is Wall w && w.CurtainGrid != null)
                     .ToArray())
        {
            var w = (Wall)host.Element;
            foreach (var id in w.CurtainGrid.GetPanelIds().Concat(w.CurtainGrid.GetMullionIds()))
            {
                // The child key is rebuilt from the host's own title and link path, so only
                // children of that same source are removed.
                string child = new SourceIdentity(host.Document.Title, host.LinkInstancePath, id.Value).ToString();
                selected.Remove(child);
            }
        }
        return selected.Values.ToList();
    }
    /// <summary>Measures the resolved elements in their accumulated source coordinates and analyzes them for printing.</summary>
    public static AnalysisReport Analyze(IReadOnlyList<SourceResolvedElement> elements, PrintProfile profile)
    {
        var models = new List<ModelElement>();
        foreach (var res in elements)
        {
            var e = res.Element;
            using BoundingBoxXYZ? box = e.get_BoundingBox(null);
            // A single element without bounds stops the whole analysis.
            if (box == null)
            {
                throw new InvalidOperationException($"Included element {e.Id.Value} has no bounds. Exclude it in scope review.");
            }
            // All eight corners are moved through the accumulated transform and then boxed again.
            // A rotated link therefore yields an axis-aligned box enclosing the turned element.
            var raw = RevitBounds.Corners(box).Select(p => res.AccumulatedTransform.OfPoint(p)).ToArray();
            var b = RevitBounds.BoundsOf(raw);
            // Only basic walls take Width as thickness. Other wall kinds and other elements start
            // with null.
            double? thicknessFt = e is Wall w && w.WallType.Kind == WallKind.Basic ? w.Width : null;
            if (e is Floor)
            {
                Parameter? thickness = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                // A floor's thickness parameter replaces the value only when it is stored as a
                // double.
                if (thickness != null && thickness.StorageType == StorageType.Double) thicknessFt = thickness.AsDouble();
            }
            // 304.8 converts feet to millimetres. A 0.5 ft floor becomes 152.4 mm, and a null
            // thickness stays null.
            models.Add(new ModelElement(e.Id.Value, e.Name, e.Category?.Name ?? "Unknown",
                new Core.Bounds(b.MinX * 304.8, b.MinY * 304.8, b.MinZ * 304.8, b.MaxX * 304.8, b.MaxY * 304.8, b.MaxZ * 304.8),
                thicknessFt * 304.8));
        }
        return Analyzer.Analyze(models, profile);
    }
    /// <summary>
    /// Host-document form: no transform, so bounds stay in the element's own document coordinates.
    /// </summary>
    public static AnalysisReport Analyze(IReadOnlyList<Element> elements, PrintProfile profile)
    {
        var models = new List<ModelElement>();
        foreach (var e in elements)
        {
            using BoundingBoxXYZ? box = e.get_BoundingBox(null);
            if (box == null)
            {
                throw new InvalidOperationException($"Included element {e.Id.Value} has no bounds. Exclude it in scope review.");
            }
            var b = RevitBounds.BoundsOf(RevitBounds.Corners(box));
            double? thicknessFt = e is Wall w && w.WallType.Kind == WallKind.Basic ? w.Width : null;
            if (e is Floor)
            {
                Parameter? thickness = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (thickness != null && thickness.StorageType == StorageType.Double) thicknessFt = thickness.AsDouble();
            }
            models.Add(new ModelElement(e.Id.Value, e.Name, e.Category?.Name ?? "Unknown",
                new Core.Bounds(b.MinX * 304.8, b.MinY * 304.8, b.MinZ * 304.8, b.MaxX * 304.8, b.MaxY * 304.8, b.MaxZ * 304.8),
                thicknessFt * 304.8));
        }
        return Analyzer.Analyze(models, profile);
    }
}
