/*
 * Checks the mesh tools against small box meshes. MeshCheck.Run reports watertightness, volume,
 * bounds, open edges, shell counts and whether every coordinate is finite. MassingSection.Cut
 * splits a solid on a horizontal plane into a part below, a part above and a cap.
 * MassingLegend.Rows turns a result's repair amounts into legend rows whose volumes are fitted to
 * the model. SectionBoxClipping.ClipTriangles keeps what lies inside a box and reports caps for
 * what it cuts. A second box's vertices are reached by adding 8 to its indices.
 */
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: judging a mesh by its facts (MeshCheck.Run).</summary>
public class MeshCheckTests
{
    [Fact]
    public void Run_passes_a_closed_box_and_fails_an_open_one()
    {
        var box = Shapes.Box(0, 0, 0, 10, 10, 10);
        var closed = MeshCheck.Run(box);
        // Dropping the last three indices removes one triangle, which leaves its three edges each
        // used by a single face.
        var open = MeshCheck.Run(new MassingMesh(box.Vertices, box.Indices[..^3]));

        Assert.True(closed.Watertight);
        // 10 × 10 × 10 = 1000 mm³, checked to six decimal places.
        Assert.Equal(1000, closed.VolumeMm3, 6);
        Assert.Equal(new Bounds(0, 0, 0, 10, 10, 10), closed.Bounds);
        Assert.False(open.Watertight);
        Assert.Equal(3, open.OpenOrNonManifoldEdges);
    }

    [Fact]
    public void Run_counts_shells_inverted_shells_and_bad_coordinates()
    {
        var a = Shapes.Box(0, 0, 0, 1, 1, 1);
        // Reverses each triangle's winding by swapping its last two indices, then adds 8 so the
        // indices point at the second box's vertices.
        var flipped = a.Indices.Chunk(3).SelectMany(t => new[] { t[0], t[2], t[1] }).Select(i => i + 8);
        var two = new MassingMesh([.. a.Vertices, .. Shapes.Box(5, 0, 0, 6, 1, 1).Vertices], [.. a.Indices, .. flipped]);
        // The NaN goes into a copy of the vertices, so the first box's own array stays unchanged.
        var nan = (float[])a.Vertices.Clone();
        nan[0] = float.NaN;

        var check = MeshCheck.Run(two);

        Assert.Equal(2, check.Shells);
        Assert.Equal(1, check.InvertedShells);
        // Both shells are closed, yet the inverted one keeps the mesh from passing as watertight.
        Assert.False(check.Watertight);
        Assert.False(MeshCheck.Run(new MassingMesh(nan, a.Indices)).FiniteCoordinates);
    }
}

/// <summary>Job: cutting a solid on a horizontal plane (MassingSection.Cut).</summary>
public class MassingSectionTests
{
    [Fact]
    public void Cut_splits_a_box_and_caps_the_cut_with_its_footprint()
    {
        // The third argument is the cell size; the 10 × 20 footprint gives a 200 mm² cap.
        var cut = MassingSection.Cut(Shapes.Box(0, 0, 0, 10, 20, 10), 4, 1);

        Assert.Equal(200, cut.CapAreaMm2, 6);
        // The cut lands at 4.001, which is 0.001 above the requested height, and this holds for
        // the part below, the part above and every cap vertex.
        Assert.Equal(4.001, MeshCheck.Run(cut.Below).Bounds.MaxZ, 3);
        Assert.Equal(4.001, MeshCheck.Run(cut.Above).Bounds.MinZ, 3);
        // Every third coordinate is a Z value.
        Assert.All(cut.Cap.Vertices.Where((_, i) => i % 3 == 2), z => Assert.Equal(4.001f, z, 3));
    }

    [Fact]
    public void Cut_above_the_solid_leaves_all_below_and_rejects_a_zero_cell()
    {
        var box = Shapes.Box(0, 0, 0, 10, 10, 10);
        var cut = MassingSection.Cut(box, 20, 1);

        // A plane at 20 lies above the 10 mm box, so all 12 triangles stay below and nothing is
        // above or capped.
        Assert.Equal(12, cut.Below.TriangleCount);
        Assert.Equal(0, cut.Above.TriangleCount + cut.Cap.TriangleCount);
        // A cell size of zero throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => MassingSection.Cut(box, 5, 0));
    }
}

/// <summary>Job: the legend board's rows (MassingLegend.Rows).</summary>
public class MassingLegendTests
{
    static readonly MassingMesh Box = Shapes.Box(0, 0, 0, 10, 10, 10);

    [Fact]
    public void Rows_split_the_volume_into_the_model_and_its_repairs()
    {
        // Pitch 0.5 gives 0.125 mm³ per unit: 800 units are 100 of the box's 1000 mm³.
        var r = Shapes.Result(Box) with { ThickenedAmount = 800 };
        // The Thickened row must report 100 mm³ taken from the amount, not the 1 mm³ of this
        // preview cube.
        r = r with { Preview = r.Preview with { Thickened = Shapes.Box(0, 0, 0, 1, 1, 1) } };

        var rows = MassingLegend.Rows(r);

        Assert.Equal(["Model", "Thickened"], rows.Select(x => x.Key));
        Assert.Equal(900, rows[0].VolumeMm3, 6);
        Assert.Equal(0.1, rows[1].Share, 6);
    }

    [Fact]
    public void Rows_scale_repairs_down_to_the_total_and_take_the_furniture_off_the_model()
    {
        var furniture = Shapes.Box(2, 2, 0, 3, 3, 1);
        // The model mesh is the box plus a 1 mm³ furniture cube whose indices are offset by 8.
        var model = new MassingMesh([.. Box.Vertices, .. furniture.Vertices], [.. Box.Indices, .. furniture.Indices.Select(i => i + 8)]);
        // 12000 and 4000 units are 1500 and 500 mm³, twice the box's 1000 mm³, so the repairs are
        // halved: Sealed becomes 750 and the Model row becomes 0.
        var r = Shapes.Result(Box) with { SealedAmount = 12000, OverhangAmount = 4000 };
        r = r with { Preview = r.Preview with { Model = model, Sealed = Box, FurnitureMesh = furniture } };

        var rows = MassingLegend.Rows(r);

        // The overhang has no row of its own here, yet its 500 mm³ still enters the halving.
        Assert.Equal(["Model", "Sealed"], rows.Select(x => x.Key));
        Assert.Equal(0, rows[0].VolumeMm3);
        // The Model row's mesh keeps the box's 12 triangles once the furniture's 12 are taken off.
        Assert.Equal(12, rows[0].Mesh.TriangleCount);
        Assert.Equal(750, rows[1].VolumeMm3, 6);
    }
}

/// <summary>Job: keeping what lies inside a section box (SectionBoxClipping).</summary>
public class SectionBoxClippingTests
{
    static readonly Bounds Box = new(0, 0, -1, 5, 5, 1);

    [Fact]
    public void ClipTriangles_keeps_the_part_inside_the_box_and_reports_it_as_a_cap()
    {
        // A right triangle with 10 mm legs in the z = 0 plane; the box trims it to the 5 × 5
        // square, whose far corner lies on the hypotenuse x + y = 10.
        var kept = SectionBoxClipping.ClipTriangles([new Triangle(new(0, 0, 0), new(10, 0, 0), new(0, 10, 0))], Box, out var caps);

        // Half the cross-product length of each kept triangle gives its area, and the areas sum to
        // 25 mm².
        Assert.Equal(25, kept.Sum(t => Point3.Cross(t.B - t.A, t.C - t.A).Length / 2), 6);
        Assert.All(kept.SelectMany(t => new[] { t.A, t.B, t.C }), p => Assert.True(p.X <= 5 && p.Y <= 5));
        // Each kept piece comes with one cap entry.
        Assert.Equal(kept.Count, caps.Count);
    }

    [Fact]
    public void ClipTriangles_keeps_an_inner_triangle_whole_and_drops_an_outer_one()
    {
        var inner = new Triangle(new(1, 1, 0), new(2, 1, 0), new(1, 2, 0));
        var kept = SectionBoxClipping.ClipTriangles([inner, new Triangle(new(6, 6, 0), new(7, 6, 0), new(6, 7, 0))], Box, out var caps);

        // The triangle fully inside is returned unchanged, and the one at 6 to 7 mm, outside the 5
        // mm box, is dropped; with nothing cut there are no caps.
        Assert.Equal([inner], kept);
        Assert.Empty(caps);
    }
}
