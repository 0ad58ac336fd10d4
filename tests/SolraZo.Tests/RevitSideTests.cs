/*
 * Builds tiny Revit documents out of boxes measured in feet, then tests how the add-in reads them.
 * It checks default scope choices and their bounds, bounds recomputed after a choice changes,
 * resolution of decisions across a linked document and a curtain wall, and capture into millimetre
 * meshes. The captured meshes then go through the engine and STL writer and must come out
 * watertight. RevitModel's helpers are shared by every test here.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SolraZo.Core;
using SolraZo.Revit;
using Xunit;

namespace SolraZo.Tests;

/// <summary>A small model in the Revit API stand-in: boxes in feet, each with its bounds and its solid.</summary>
internal static class RevitModel
{
    /// <summary>
    /// Gives the element its id, category, name, bounding box and a solid extruded from its
    /// footprint, then returns it as added to the document.
    /// </summary>
    public static T Box<T>(Document doc, T e, BuiltInCategory category, string categoryName, string name,
        double x0, double y0, double z0, double x1, double y1, double z1, long? id = null) where T : Element
    {
        // With no id given, Id is set to null before the element is added.
        e.Id = id is null ? null : new ElementId(id.Value);
        e.Category = new Category(category, categoryName);
        e.Name = name;
        e.BoundingBox = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
        // The bottom-face corners in order around the footprint, starting at (x0, y0).
        XYZ[] c = [new(x0, y0, z0), new(x1, y0, z0), new(x1, y1, z0), new(x0, y1, z0)];
        var loop = new CurveLoop();
        // The modulo makes the fourth line run from the last corner back to the first, closing the
        // loop.
        for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
        // The extrusion runs along +Z for the box height, so the solid matches the bounding box.
        e.Geometry.Add(GeometryCreationUtilities.CreateExtrusionGeometry([loop], XYZ.BasisZ, z1 - z0));
        return doc.Add(e);
    }

    /// <summary>Revit open on the document, its 3D view active.</summary>
    public static StudioHost Host(Document doc) =>
        new(new UIApplication { ActiveUIDocument = new UIDocument(doc) { ActiveView = doc.Add(new View3D { Name = "{3D}" }) } });

    /// <summary>Walls and a floor, furniture, a generic model and the terrain.</summary>
    public static Document Small()
    {
        // The walls stand 1–10 ft over a slab from -1 to 0 ft, and the terrain spans -10 to 20 ft
        // in plan and -4 to -2 ft in height.
        var doc = new Document("House");
        Box(doc, new Wall(), BuiltInCategory.OST_Walls, "Walls", "Basic Wall", 0, 0, 1, 10, 1, 10);
        Box(doc, new Floor(), BuiltInCategory.OST_Floors, "Floors", "Slab", 0, 0, -1, 10, 10, 0);
        Box(doc, new Element(), BuiltInCategory.OST_Furniture, "Furniture", "Desk", 2, 2, 1, 4, 3, 3);
        Box(doc, new Element(), BuiltInCategory.OST_GenericModel, "Generic Models", "Planter", 6, 6, 1, 7, 7, 2);
        Box(doc, new Element(), BuiltInCategory.OST_Topography, "Topography", "Existing ground", -10, -10, -4, 20, 20, -2);
        return doc;
    }

    /// <summary>
    /// Millimetres per foot, converting feet to the millimetre bounds the add-in reports.
    /// </summary>
    static readonly double Mm = 304.8;
    public static Bounds Feet(double x0, double y0, double z0, double x1, double y1, double z1) =>
        new(x0 * Mm, y0 * Mm, z0 * Mm, x1 * Mm, y1 * Mm, z1 * Mm);
}

/// <summary>Job: collecting the print scope from the open model (StudioHost.CollectScope).</summary>
public class ScopeCollectionTests
{
    [Fact]
    public void CollectScope_classifies_a_small_model_and_bounds_what_is_included()
    {
        // IncludeSite lets the topography take its terrain default of Include.
        var scope = RevitModel.Host(RevitModel.Small()).CollectScope(new SourceScopeDraft(IncludeSite: true), _ => { });

        Assert.Null(scope.Problem);
        var choices = scope.Decisions.ToDictionary(d => d.Type, d => d.Choice);
        Assert.Equal(ScopeChoice.Include, choices["Basic Wall"]);
        Assert.Equal(ScopeChoice.Include, choices["Slab"]);
        Assert.Equal(ScopeChoice.Exclude, choices["Desk"]);
        Assert.Equal(ScopeChoice.Review, choices["Planter"]);
        Assert.Equal(ScopeChoice.Include, choices["Existing ground"]);
        // Wall, slab and ground are included, the generic planter is left for review and the
        // furniture desk is excluded.
        Assert.Equal((3, 1, 1), (scope.Included, scope.Undecided, scope.Excluded));
        // The bounds cover included elements only: plan from the terrain (-10 to 20 ft) and height
        // from the terrain's -4 ft to the wall top at 10 ft.
        Assert.Equal(RevitModel.Feet(-10, -10, -4, 20, 20, 10), scope.ModelBoundsMm);
    }
}

/// <summary>Job: Best fit and the printed size measure what is included now (StudioHost.IncludedBoundsMm).</summary>
public class IncludedBoundsTests
{
    [Fact]
    public void Leaving_the_terrain_out_shrinks_the_bounds_to_the_building()
    {
        var host = RevitModel.Host(RevitModel.Small());
        var scope = host.CollectScope(new SourceScopeDraft(IncludeSite: true), _ => { });
        // The with expression copies each decision, changing only the ground's choice.
        var noTerrain = scope.Decisions.Select(d => d.Type == "Existing ground" ? d with { Choice = ScopeChoice.Exclude } : d).ToList();

        Assert.Equal(scope.ModelBoundsMm, host.IncludedBoundsMm(scope.Decisions));
        // Without the terrain the bounds come from the wall and slab: 0–10 ft in plan and -1 to 10
        // ft in height. The planter under review does not count.
        Assert.Equal(RevitModel.Feet(0, 0, -1, 10, 10, 10), host.IncludedBoundsMm(noTerrain));
    }
}

/// <summary>Job: resolving the included decisions to elements across sources (ArchitectureScope.Resolve).</summary>
public class ScopeResolveTests
{
    [Fact]
    public void Resolve_drops_the_panels_and_mullions_of_an_included_curtain_wall_and_keeps_linked_elements_apart()
    {
        var doc = new Document("House");
        // The wall and the linked garden wall share id 1, so telling them apart rests on the link
        // instance path.
        var wall = RevitModel.Box(doc, new Wall(), BuiltInCategory.OST_Walls, "Walls", "Curtain Wall", 0, 0, 0, 10, 1, 10, id: 1);
        var panel = RevitModel.Box(doc, new Element(), BuiltInCategory.OST_CurtainWallPanels, "Curtain Panels", "Glass", 0, 0, 0, 5, 1, 10);
        var mullion = RevitModel.Box(doc, new Element(), BuiltInCategory.OST_CurtainWallMullions, "Curtain Wall Mullions", "Mullion", 5, 0, 0, 5.2, 1, 10);
        // The grid names the panel and mullion as parts of the wall, which is how Resolve can drop
        // them.
        wall.CurtainGrid = new CurtainGrid();
        wall.CurtainGrid.PanelIds.Add(panel.Id);
        wall.CurtainGrid.MullionIds.Add(mullion.Id);
        var site = new Document("Site");
        RevitModel.Box(site, new Wall(), BuiltInCategory.OST_Walls, "Walls", "Garden Wall", 20, 0, 0, 30, 1, 3, id: 1);
        doc.Add(new RevitLinkInstance { Id = new ElementId(50), Name = "Site.rvt", LinkDocument = site });
        var view = doc.Add(new View3D());
        var available = new Dictionary<string, SourceResolvedElement>();

        // Selecting link instance "50" brings the site document into scope. The collector fills
        // available, which Resolve then reads.
        var decisions = RevitSourceCollector.CollectScope(doc, view, [],
            new SourceScopeDraft(SelectedLinkInstancePaths: ["50"]), available, out _);
        var resolved = ArchitectureScope.Resolve(decisions, available);

        // The four decisions are the curtain wall, its panel, its mullion and the linked garden
        // wall.
        Assert.Equal(4, decisions.Count);
        Assert.Equal(new[] { "Curtain Wall", "Garden Wall" }, resolved.Select(r => r.Element.Name).Order());
        Assert.All(resolved, r => Assert.Equal(1, r.Element.Id.Value));
        // Host elements carry an empty path and linked ones carry the instance id as text.
        Assert.Equal(new[] { "50", "" }, resolved.Select(r => r.LinkInstancePath).OrderDescending());
    }
}

/// <summary>Job: capturing the included geometry for the engine (StudioHost.Capture).</summary>
public class CaptureTests
{
    [Fact]
    public void Capture_of_included_boxes_gives_millimetres_that_the_engine_builds_into_a_verified_stl()
    {
        var host = RevitModel.Host(RevitModel.Small());
        // The default draft leaves the terrain out, so only the wall and slab are captured.
        var scope = host.CollectScope(new SourceScopeDraft(), _ => { });

        var input = host.Capture(scope.Decisions, false, _ => { }, CancellationToken.None);

        Assert.Equal(2, input.SourceElements);
        Assert.Equal(new[] { "Walls", "Floors" }, input.Meshes.Select(m => m.Category));
        // The highest coordinate is the wall top, 10 ft = 3048 mm.
        Assert.Equal(10 * 304.8, input.Meshes.SelectMany(m => m.Xyz).Max(), 2);
        // The origin is the lowest corner of the included geometry, and the slab bottom at -1 ft
        // gives -304.8 mm.
        Assert.Equal((0, 0, -304.8), (input.OriginMm.X, input.OriginMm.Y, Math.Round(input.OriginMm.Z, 2)));
        var result = MassingEngine.Build(input, new PrintProfile(100, 256, 256, 256, 0.8), new MassingOptions(PitchMm: 0.5),
            null, CancellationToken.None);
        using var dir = new Shapes.TempDir();
        var summary = MassingStl.WriteWhole(dir.File("house.stl"), result);
        Assert.True(summary.Verified.Watertight);
        Assert.Equal(30.48, summary.DimensionsMm.X, 2);
        // The STL height is (10 + 1) ft × 304.8 / 100 = 33.528 mm, and the width is 3048 / 100 =
        // 30.48 mm.
        Assert.Equal(33.528, summary.DimensionsMm.Z, 2);
    }

    [Fact]
    public void Capture_with_nothing_included_says_so()
    {
        var host = RevitModel.Host(RevitModel.Small());
        var scope = host.CollectScope(new SourceScopeDraft(), _ => { });
        var none = scope.Decisions.Select(d => d with { Choice = ScopeChoice.Exclude }).ToList();

        // Capture throws rather than returning an empty input when every decision is Exclude.
        var refused = Assert.Throws<InvalidOperationException>(() => host.Capture(none, false, _ => { }, CancellationToken.None));
        Assert.Equal("Nothing is included. Choose a different extent or review the elements.", refused.Message);
    }
}
