/*
 * Registers one ribbon button that launches AnalyzeCommand, and keeps its icon matched to Revit's
 * theme. It also classifies model elements for print scope: Describe turns an element into a
 * ScopeDecision through ScopeRules. Resolve maps the included decisions back to elements, either
 * in one document or across linked sources keyed by identity string, and drops curtain panels and
 * mullions whose wall is included. Analyze converts bounds and thicknesses from Revit's internal
 * feet to millimetres and hands them to Analyzer.
 */
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>Single Revit ribbon button: model → listed parts → printer → scale → preview → STL.</summary>
public class App : IExternalApplication
{
    private PushButton? button;

    public Result OnStartup(UIControlledApplication app)
    {
        // Revit looks for the add-in's own assemblies only in its own folder; SolraZo looks beside itself.
        FrameworkAssemblies.Install();
        var panel = app.CreateRibbonPanel("SolraZo");
        // The button runs the command class by its full name from this same assembly file, so
        // AnalyzeCommand has to stay in this assembly.
        button = (PushButton)panel.AddItem(new PushButtonData(
            "SolraZoStudio", "Print\nStudio",
            typeof(App).Assembly.Location, typeof(AnalyzeCommand).FullName));
        button.ToolTip =
            "Turns the model into a watertight, scaled STL for 3D printing, with a live preview. " +
            "Your Revit model is not changed.";
        button.LongDescription =
            "Choose what to print, your printer and the scale; SolraZo fills interiors, closes " +
            "leaks, thickens thin parts and checks the file before you save it.\n\n" + BuildInfo.Label;
        // The quick-start page shipped beside the add-in is opened as a local URL.
        var help = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "SolraZo-QuickStart.html");
        // If the page is not beside the assembly, the button just gets no contextual help and
        // startup still succeeds.
        if (File.Exists(help))
            button.SetContextualHelp(new ContextualHelp(
                ContextualHelpType.Url, new Uri(help).AbsoluteUri));

        ApplyIcons();
        // Icons are drawn once now and redrawn on every theme switch, so light and dark themes
        // each get a matching logo.
        app.ThemeChanged += (_, _) => ApplyIcons();
        return Result.Succeeded;
    }

    /// <summary>One logo for every ribbon icon, drawn for Revit's current theme.</summary>
    private void ApplyIcons()
    {
        if (button == null) return;
        bool light = UIThemeManager.CurrentTheme == UITheme.Light;
        button.LargeImage = Brand.RibbonIcon(32, light);
        button.Image = Brand.RibbonIcon(16, light);
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
}

#if false // An older ArchitectureScope whose architectural set lists MEP, furniture and site; ArchitectureScope.cs holds the one the build takes.
/// <summary>Semantic classification shared by preview, scope review and watertight analysis.</summary>
internal static class ArchitectureScope
{
    /// <summary>
    /// Category ids stored as long values. Membership in this set is passed as the first flag to
    /// ScopeRules.Default. An element with no category uses id 0, which is never in the set.
    /// </summary>
    private static readonly HashSet<long> Architectural = new()
    {
        (long)BuiltInCategory.OST_ElectricalCircuit, (long)BuiltInCategory.OST_ElectricalFixtures,
        (long)BuiltInCategory.OST_ElectricalEquipment, (long)BuiltInCategory.OST_DuctTerminal,
        (long)BuiltInCategory.OST_DuctAccessory, (long)BuiltInCategory.OST_DuctFitting,
        (long)BuiltInCategory.OST_PipeAccessory, (long)BuiltInCategory.OST_PipeFitting,
        (long)BuiltInCategory.OST_PipeCurves, (long)BuiltInCategory.OST_CableTray,
        (long)BuiltInCategory.OST_Conduit, (long)BuiltInCategory.OST_CableTrayFitting,
        (long)BuiltInCategory.OST_ConduitFitting,
        (long)BuiltInCategory.OST_MechanicalEquipment, (long)BuiltInCategory.OST_Furniture,
        (long)BuiltInCategory.OST_Casework, (long)BuiltInCategory.OST_PlumbingFixtures,
        (long)BuiltInCategory.OST_Planting, (long)BuiltInCategory.OST_Site
    };

    /// <param name="isSite">The element belongs to the site category. A
    /// <paramref name="isTerrainOrPaving"/> site element is included by default; any other site
    /// element needs review.</param>
    public static ScopeDecision Describe(Element e, string docTitle = "", string linkInstancePath = "",
        string linkInstanceName = "", bool isSite = false, bool isTerrainOrPaving = false)
    {
        var type = e.Document.GetElement(e.GetTypeId());
        // typeName is the family name for family instances and the type's family name otherwise,
        // or empty when there is no type. instanceName prefers the type name and falls back to the
        // element's own name.
        string typeName = e is FamilyInstance fi ? fi.Symbol.Family.Name
                        : (type as ElementType)?.FamilyName ?? "";
        string instanceName = type?.Name ?? e.Name;
        long categoryId = e.Category?.Id.Value ?? 0;
        bool isGeneric = categoryId == (long)BuiltInCategory.OST_GenericModel;
        var choice = ScopeRules.Default(Architectural.Contains(categoryId), isGeneric, typeName, instanceName,
            isSite, isTerrainOrPaving);
        // Site elements get their reason from the terrain flag alone, whatever ScopeRules chose.
        // All other elements get it from the choice.
        string reason = !isSite ? choice switch {
            ScopeChoice.Included => "Architectural category",
            ScopeChoice.NeedsReview => "Generic Model: architectural purpose needs review",
            _ => "Furniture, equipment, accessory or unsupported category"
        } : isTerrainOrPaving ? "Site: terrain / paving included by default"
          : "Site: planting, road or uncertain site element requires review";
        // The identity uses docTitle exactly as passed. The displayed document name falls back to
        // the element's own document title when docTitle is empty.
        string identity = new SourceIdentity(docTitle, linkInstancePath, e.Id.Value).ToString();
        return new ScopeDecision(e.Id.Value, e.Category?.Name ?? "Unknown", typeName, instanceName,
            choice, reason, false, null, identity,
            string.IsNullOrEmpty(docTitle) ? e.Document.Title : docTitle, linkInstanceName, isSite);
    }

    public static ScopeDecision Describe(Element e)
        => Describe(e, "", "", "", isSite: false, isTerrainOrPaving: false);

    /// <summary>
    /// Included elements of one document. Curtain panels and mullions of an included curtain wall
    /// are dropped, since their host wall already covers them.
    /// </summary>
    public static List<Element> Resolve(Document doc, IReadOnlyList<ScopeDecision> decisions)
    {
        // Validation runs before anything is resolved, so an invalid decision list stops here.
        ScopeRules.Validate(decisions);
        // Decisions whose element is not found in doc are dropped. ToDictionary throws if two
        // included decisions name the same element id.
        var byId = decisions.Where(s => s.Choice == ScopeChoice.Included)
            .Select(s => doc.GetElement(new ElementId(s.ElementId)))
            .Where(e => e != null).ToDictionary(e => e!.Id.Value);

        // ToArray takes a snapshot of the walls because the loop removes entries from byId. For
        // example, an included curtain wall with 4 panels and 5 mullions removes those 9 ids.
        foreach (var wall in byId.Values.OfType<Wall>().Where(w => w.CurtainGrid != null).ToArray())
            foreach (var id in wall.CurtainGrid.GetPanelIds().Concat(wall.CurtainGrid.GetMullionIds()))
                byId.Remove(id.Value);
        return byId.Values.ToList();
    }

    public static List<SourceResolvedElement> Resolve(
        IReadOnlyList<ScopeDecision> decisions,
        IReadOnlyDictionary<string, SourceResolvedElement> available)
    {
        ScopeRules.Validate(decisions);
        // Entries are keyed by the decision's Key, so the same element id from two linked sources
        // stays separate. A key missing from available is skipped, and a repeated key keeps the
        // last entry.
        var result = new Dictionary<string, SourceResolvedElement>();
        foreach (var decision in decisions.Where(s => s.Choice == ScopeChoice.Included))
            if (available.TryGetValue(decision.Key, out var resolved))
                result[decision.Key] = resolved;

        foreach (var host in result.Values.Where(r => r.Element is Wall { CurtainGrid: not null }).ToArray())
        {
            var wall = (Wall)host.Element;
            // Removal rebuilds the identity from the wall's own document title and link path, so
            // only panels and mullions from that same source are dropped.
            foreach (var id in wall.CurtainGrid.GetPanelIds().Concat(wall.CurtainGrid.GetMullionIds()))
                result.Remove(new SourceIdentity(host.Document.Title, host.LinkInstancePath, id.Value).ToString());
        }
        return result.Values.ToList();
    }

    public static AnalysisReport Analyze(IReadOnlyList<SourceResolvedElement> elements, PrintProfile profile)
    {
        var list = new List<ModelElement>();
        foreach (var res in elements)
        {
            var e = res.Element;
            // The box is in the element's own document coordinates and is disposed after each
            // iteration. An element without bounds stops the whole analysis with a message
            // pointing to scope review.
            using var bb = e.get_BoundingBox(null)
                ?? throw new InvalidOperationException(
                    $"Included element {e.Id.Value} has no bounds. Exclude it in scope review.");
            // All eight corners are moved by the accumulated transform and boxed again, so a
            // linked element rotated 45 degrees gets a wider box than its own.
            var b = RevitBounds.BoundsOf(RevitBounds.Corners(bb)
                .Select(p => res.AccumulatedTransform.OfPoint(p)).ToArray());
            // Only basic walls report a thickness, and 304.8 turns feet into millimetres, so a 0.5
            // ft wall gives 152.4 mm. Floors then take their thickness parameter when it holds a
            // double.
            double? wallThickMm = e is Wall w && w.WallType.Kind == WallKind.Basic ? w.Width * 304.8 : null;
            if (e is Floor) { var p = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM); if (p != null && p.StorageType == StorageType.Double) wallThickMm = p.AsDouble() * 304.8; }
            list.Add(new ModelElement(e.Id.Value, e.Name, e.Category?.Name ?? "Unknown",
                new Bounds(b.MinX * 304.8, b.MinY * 304.8, b.MinZ * 304.8,
                    b.MaxX * 304.8, b.MaxY * 304.8, b.MaxZ * 304.8), wallThickMm));
        }
        return Analyzer.Analyze(list, profile);
    }

    public static AnalysisReport Analyze(IReadOnlyList<Element> elements, PrintProfile profile)
    {
        var list = new List<ModelElement>();
        foreach (var e in elements)
        {
            using var bb = e.get_BoundingBox(null)
                ?? throw new InvalidOperationException($"Included element {e.Id.Value} has no bounds. Exclude it in scope review.");
            // This uses the same conversion as the source overload, but bounds stay in the
            // element's own document coordinates with no transform.
            var b = RevitBounds.BoundsOf(RevitBounds.Corners(bb));
            double? wallThickMm = e is Wall w && w.WallType.Kind == WallKind.Basic ? w.Width * 304.8 : null;
            if (e is Floor)
            {
                var p = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (p != null && p.StorageType == StorageType.Double) wallThickMm = p.AsDouble() * 304.8;
            }
            list.Add(new ModelElement(e.Id.Value, e.Name, e.Category?.Name ?? "Unknown",
                new Bounds(b.MinX * 304.8, b.MinY * 304.8, b.MinZ * 304.8,
                    b.MaxX * 304.8, b.MaxY * 304.8, b.MaxZ * 304.8), wallThickMm));
        }
        return Analyzer.Analyze(list, profile);
    }
}
#endif
