/*
 * Builds small meshes, bounds and plans by hand, mostly with Shapes.BoxTriangles, passes them to
 * one static entry point per class (ExteriorBuilder.Build, InteriorPreparation.Build and
 * RequireApproval, InteriorSplit.Split, TerrainBaseBuilder.Build, SiteFloors.Detect), and asserts
 * on part counts, ids, issues, triangle counts and thrown exceptions. InteriorPreparationTests
 * reuses the hollow box from ExteriorBuilderTests. Otherwise each class keeps only static readonly
 * fixtures, so the tests need no order. Each `_ => { }` argument is a callback that does nothing.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: sealing an exterior shell from envelope meshes (ExteriorBuilder.Build).</summary>
public class ExteriorBuilderTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);
    static readonly ExteriorOptions Options = new(1, 0.5);

    /// <summary>A 10 mm box with 2 mm walls around a closed room.</summary>
    internal static EnvelopeMesh Hollow(long id) => new([id],
        [.. Shapes.BoxTriangles(0, 0, 0, 10, 10, 10), .. Shapes.BoxTriangles(2, 2, 2, 8, 8, 8).Select(t => new Triangle(t.A, t.C, t.B))]);

    /// <summary>
    /// The inner box's triangles are listed as (A, C, B), which reverses their winding, so its
    /// faces point into the room and the 2 mm wall closes a cavity.
    /// </summary>
    [Fact]
    public void Build_fills_the_enclosed_room_into_one_solid_part()
    {
        var result = ExteriorBuilder.Build([Hollow(1)], [], Profile, Options, _ => { });

        Assert.True(result.FilledCells > 0);
        var part = Assert.Single(result.Parts);
        // The part carries the source id 1 that Hollow was given.
        Assert.Equal([1L], part.CandidateSourceIds);
        Assert.DoesNotContain(result.Issues, i => i.Blocking);
    }

    [Fact]
    public void Build_reports_a_solid_with_no_interior_as_blocking()
    {
        // One 4 mm box with no inner box, so nothing is enclosed.
        var result = ExteriorBuilder.Build([new EnvelopeMesh([1], Shapes.BoxTriangles(0, 0, 0, 4, 4, 4))], [], Profile, Options, _ => { });

        Assert.Contains(result.Issues, i => i.Code == "NoEnclosedInterior" && i.Blocking);
    }

    [Fact]
    public void Extract_cuts_a_flat_face_into_two_triangles_fewer_than_its_corners()
    {
        // A block of 2 x 2 x 2 solid cells: its face at x = 2 mm is one flat patch with twelve corners.
        var grid = new ExteriorGrid(new Bounds(0, 0, 0, 2, 2, 2), 1);
        for (int z = 2; z < 4; z++) for (int y = 2; y < 4; y++) for (int x = 2; x < 4; x++) grid.Cells[grid.Index(x, y, z)] = 1;

        // Keeps only the triangles whose three corners all lie in the plane x = 2.
        var face = ExteriorSurface.Extract(grid, c => c == 1, _ => { }, default).Where(t => t.A.X == 2 && t.B.X == 2 && t.C.X == 2).ToList();

        Assert.Equal(12, face.SelectMany(t => new[] { t.A, t.B, t.C }).Distinct().Count());
        // A flat polygon with n corners and no hole is cut into n − 2 triangles: 12 − 2 = 10.
        Assert.Equal(10, face.Count);
    }
}

/// <summary>Job: preparing the filled interior with its closures (InteriorPreparation.Build / RequireApproval).</summary>
public class InteriorPreparationTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);
    static readonly ExteriorOptions Options = new(1, 0.5);
    // A window in the +X wall whose outer side meets outdoor air: its closure needs approval.
    static readonly EnvelopeOpening Window = new(9, new(10, 5, 5), new(0, 1, 0), new(0, 0, 1), new(1, 0, 0), 2, 2, 2);

    [Fact]
    public void Build_proposes_a_closure_for_an_open_window_that_export_needs_approved()
    {
        var hollow = ExteriorBuilderTests.Hollow(1);
        // The window's id 9 becomes the closure key "opening:9".
        var prepared = InteriorPreparation.Build(new EnclosureReference([hollow], [Window], []), [hollow], [], Profile, Options, false, _ => { });

        Assert.NotEmpty(prepared.Exterior.Parts);
        Assert.Equal("opening:9", Assert.Single(prepared.Closures).Key);
        // An empty approval set is refused; approving the one key then passes without throwing.
        Assert.Throws<InvalidOperationException>(() => InteriorPreparation.RequireApproval(prepared, new HashSet<string>()));
        InteriorPreparation.RequireApproval(prepared, new HashSet<string> { "opening:9" });
    }

    [Fact]
    public void RequireApproval_refuses_an_unsupported_exclusion_even_when_approved()
    {
        var hollow = ExteriorBuilderTests.Hollow(1);
        // The proposal is marked Supported: false.
        var gap = new ClosureProposal("wall:3", [3], "Excluded wall", [], [], Supported: false);
        var prepared = InteriorPreparation.Build(new EnclosureReference([hollow], [], []), [hollow], [gap], Profile, Options, false, _ => { });

        Assert.Contains(prepared.Exterior.Issues, i => i.Code == "MissingEnclosure" && i.Blocking);
        // Approving the key does not lift the refusal of an unsupported closure.
        Assert.Throws<InvalidOperationException>(() => InteriorPreparation.RequireApproval(prepared, new HashSet<string> { "wall:3" }));
    }
}

/// <summary>Job: splitting prepared parts into the plan's cells (InteriorSplit.Split).</summary>
public class InteriorSplitTests
{
    static readonly PrintPart Block = new("P0001", 1, new Point3(0, 0, 0), Shapes.BoxTriangles(0, 0, 0, 10, 10, 10), [4]);

    [Fact]
    public void Split_resamples_a_part_that_spans_two_cells_into_one_part_each()
    {
        // With this profile the 10 mm cube is cut into two 5 mm halves along x, as the bounds
        // assertion below shows.
        var plan = SplitPlanner.Create(new Bounds(0, 0, 0, 10, 10, 10), new PrintProfile(1, 6, 20, 20, 0.8), true);

        var parts = InteriorSplit.Split([Block], plan, 1, _ => { });

        // Both parts are numbered again from P0001 in cell order.
        Assert.Equal(["P0001", "P0002"], parts.Select(p => p.Id));
        Assert.Equal([1, 2], parts.Select(p => p.Cell));
        Assert.All(parts, p => Assert.Equal(new Bounds(0, 0, 0, 5, 10, 10), PrintMesh.BoundsOf(p.Triangles)));
    }

    [Fact]
    public void Split_keeps_a_part_inside_one_cell_whole_and_refuses_an_empty_result()
    {
        // This profile keeps the whole cube in one cell. The away plan's only cell lies at 50 to
        // 60 mm, clear of the cube.
        var plan = SplitPlanner.Create(new Bounds(0, 0, 0, 10, 10, 10), new PrintProfile(1, 20, 20, 20, 0.8), true);
        var away = new SplitPlan(1, 1, 1, [new SplitCell(1, 1, 1, 1, new Bounds(50, 50, 50, 60, 60, 60))]);

        var part = Assert.Single(InteriorSplit.Split([Block with { Id = "X" }], plan, 1, _ => { }));

        // The same triangle array comes back, not a resampled copy. The id "X" is still replaced
        // by P0001.
        Assert.Same(Block.Triangles, part.Triangles);
        Assert.Equal("P0001", part.Id);
        Assert.Throws<InvalidOperationException>(() => InteriorSplit.Split([Block], away, 1, _ => { }));
    }
}

/// <summary>Job: closing a terrain surface into a printable base (TerrainBaseBuilder.Build).</summary>
public class TerrainBaseBuilderTests
{
    static Triangle[] Quad(Point3 a, Point3 b, Point3 c, Point3 d) => [new(a, b, c), new(a, c, d)];

    [Fact]
    public void Build_closes_a_sloped_terrain_into_a_valid_solid()
    {
        // The corners sit at heights 1, 1, 3 and 2 mm.
        var terrain = Quad(new(0, 0, 1), new(10, 0, 1), new(10, 10, 3), new(0, 10, 2));

        var proposal = TerrainBaseBuilder.Build(terrain, 2, approve: true);

        Assert.True(proposal.IsValid);
        // Lowest terrain height 1 minus thickness 2 gives −1.
        Assert.Equal(-1, proposal.BaseZ);
        // Four boundary edges, each walled by two triangles: 4 × 2 = 8.
        Assert.Equal(8, proposal.SideWalls.Count);
        PrintMesh.Validate(proposal.FullSolidMesh);
    }

    [Fact]
    public void Build_walls_a_hole_and_refuses_a_zero_thickness()
    {
        Point3 O(int k) => new[] { new Point3(0, 0, 0), new Point3(30, 0, 0), new Point3(30, 30, 0), new Point3(0, 30, 0) }[k % 4];
        Point3 I(int k) => new(O(k).X / 3 + 10, O(k).Y / 3 + 10, 0);
        // Four quads bridge the outer and inner squares into a frame with one square hole.
        var ring = Enumerable.Range(0, 4).SelectMany(k => Quad(O(k), O(k + 1), I(k + 1), I(k))).ToArray();

        var proposal = TerrainBaseBuilder.Build(ring, 1);

        Assert.Equal(1, proposal.HoleCount);
        // The outer four and inner four edges take two triangles each: 8 × 2 = 16.
        Assert.Equal(16, proposal.SideWalls.Count);
        // Unlike the sloped test, this call omits approve: true, and the full solid mesh stays
        // empty.
        Assert.Empty(proposal.FullSolidMesh);
        Assert.False(TerrainBaseBuilder.Build(ring, 0).IsValid);
    }
}

/// <summary>Job: finding thin floors that stand in for the site (SiteFloors.Detect).</summary>
public class SiteFloorsTests
{
    /// <summary>
    /// A floor of id i spanning z0 to z1 in height, over x from x0 to x1 (0 to 10 m by default).
    /// </summary>
    static SiteFloors.Item Floor(int i, double z0, double z1, double x0 = 0, double x1 = 10_000) =>
        new(i, SiteFloors.Kind.Floor, new Bounds(x0, 0, z0, x1, 10_000, z1));

    [Fact]
    public void Detect_picks_the_thin_floor_at_terrain_level()
    {
        var terrain = new SiteFloors.Item(0, SiteFloors.Kind.Terrain, new Bounds(0, 0, -500, 50_000, 50_000, 0));

        // Floor 1's top at 0 meets the terrain top at 0. Floor 2 lies near 6 m up and is left out.
        Assert.Equal([1], SiteFloors.Detect([terrain, Floor(1, -200, 0, 20_000, 30_000), Floor(2, 5800, 6000, 40_000, 45_000)]));
    }

    [Fact]
    public void Detect_leaves_out_thick_floors_and_floors_under_a_roof()
    {
        var roof = new SiteFloors.Item(3, SiteFloors.Kind.Roof, new Bounds(0, 0, 3000, 10_000, 10_000, 3300));

        // No terrain: the window hangs on the lowest floor top (0). Floor 1 lies under the roof.
        Assert.Equal([4], SiteFloors.Detect([Floor(1, -200, 0), Floor(2, -800, 0, 20_000, 30_000), roof, Floor(4, 100, 300, 20_000, 30_000)]));
    }
}
