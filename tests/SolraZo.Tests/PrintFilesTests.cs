/*
 * Checks the writers of print files and the checks they run. MassingStl writes a whole result as
 * one binary STL moved to the origin, writes a ZIP of per-tile STLs with a manifest and readme, or
 * writes a single mesh, and Verify reads an STL back. MassingThreeMf writes a 3MF with one plate
 * per part, or a plain one with the parts inline. MassingInputFile saves and loads a capture,
 * WholeModelStl joins placed parts into one STL, and PrintPackage zips the parts with a manifest
 * and an assembly guide. A refused write is expected to leave the folder as it was.
 */
using System.IO.Compression;
using System.Text.Json;
using SolraZo.Core;
using Xunit;

namespace SolraZo.Tests;

/// <summary>Job: writing print files as binary STL (MassingStl).</summary>
public class MassingStlTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    [Fact]
    public void WriteWhole_publishes_a_verified_stl_moved_to_the_origin()
    {
        using var dir = new Shapes.TempDir();
        // A box from (10, 10, 10) to (20, 30, 40).
        var summary = MassingStl.WriteWhole(dir.File("model.stl"), Shapes.Result(Shapes.Box(10, 10, 10, 20, 30, 40)));

        Assert.True(summary.Verified.Watertight);
        Assert.Equal(12, summary.Triangles);
        // Moved to the origin, it measures 10 × 20 × 30 mm.
        Assert.Equal(new Bounds(0, 0, 0, 10, 20, 30), summary.DimensionsMm);
        // Binary STL is an 84-byte header with the triangle count plus 50 bytes per triangle: 84 +
        // 600 = 684.
        Assert.Equal(84 + 50 * 12, new FileInfo(dir.File("model.stl")).Length);
        // Only the STL remains, with no leftover file beside it.
        Assert.Single(Directory.GetFiles(dir.Path));
    }

    [Fact]
    public void WriteWhole_refuses_a_blocked_result_and_leaves_the_old_file()
    {
        using var dir = new Shapes.TempDir();
        File.WriteAllText(dir.File("model.stl"), "old");
        // A blocking note makes the result unwritable.
        var blocked = Shapes.Result(Shapes.Box(0, 0, 0, 1, 1, 1)) with
        { Notes = [new MassingNote("open", MassingNoteKind.Blocking, "Open", "", [])] };

        Assert.Throws<InvalidOperationException>(() => MassingStl.WriteWhole(dir.File("model.stl"), blocked));
        // The earlier file keeps its content.
        Assert.Equal("old", File.ReadAllText(dir.File("model.stl")));
    }

    [Fact]
    public void WriteParts_zips_one_stl_per_tile_with_manifest_and_readme()
    {
        using var dir = new Shapes.TempDir();
        // Two boxes become two tiles of 12 triangles each.
        var result = Shapes.Result(Shapes.Box(0, 0, 0, 10, 10, 10), Shapes.Box(50, 0, 0, 60, 10, 20));

        var summary = MassingStl.WriteParts(dir.File("parts.zip"), result, "House", Profile);

        Assert.Equal(2, summary.Files);
        Assert.Equal(24, summary.Triangles);
        using var zip = ZipFile.OpenRead(dir.File("parts.zip"));
        // Parts are numbered from 01 and come before the manifest and readme.
        Assert.Equal(["part-01.stl", "part-02.stl", "manifest.json", "README.txt"], zip.Entries.Select(e => e.FullName));
        using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        // The 1:100 profile appears as the text 1:100.
        Assert.Equal("1:100", manifest.RootElement.GetProperty("Scale").GetString());
        // The second part keeps its assembled X of 50 in the manifest.
        Assert.Equal(50, manifest.RootElement.GetProperty("Parts")[1].GetProperty("PositionMm").GetProperty("X").GetDouble());
    }

    [Fact]
    public void Verify_finds_open_edges_and_rejects_a_cut_short_file()
    {
        using var dir = new Shapes.TempDir();
        var box = Shapes.Box(0, 0, 0, 1, 1, 1);
        // Removing the last six indices drops two triangles and opens the box.
        MassingStl.WriteMesh(dir.File("open.stl"), new MassingMesh(box.Vertices, box.Indices[..^6]));

        var check = MassingStl.Verify(dir.File("open.stl"));

        Assert.False(check.Watertight);
        // 12 − 2 = 10 triangles are read back.
        Assert.Equal(10, check.Triangles);
        // Cutting 10 bytes off the end leaves a file shorter than its triangle count needs.
        File.WriteAllBytes(dir.File("short.stl"), File.ReadAllBytes(dir.File("open.stl"))[..^10]);
        Assert.Throws<InvalidDataException>(() => MassingStl.Verify(dir.File("short.stl")));
    }
}

/// <summary>Job: writing print files as 3MF (MassingThreeMf).</summary>
public class MassingThreeMfTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);
    /// <summary>
    /// Two 10 mm boxes stacked in Z, with the second spanning 10 to 30.
    /// </summary>
    static readonly MassingResult TwoParts = Shapes.Result(Shapes.Box(0, 0, 0, 10, 10, 10), Shapes.Box(0, 0, 10, 10, 10, 30));

    [Fact]
    public void Write_puts_each_part_on_its_own_plate_with_its_assembled_position()
    {
        using var dir = new Shapes.TempDir();
        var summary = MassingThreeMf.Write(dir.File("model.3mf"), TwoParts, "House", Profile);

        Assert.Equal(2, summary.Files);
        using var zip = ZipFile.OpenRead(dir.File("model.3mf"));
        // The second part has its own object file.
        Assert.NotNull(zip.GetEntry("3D/Objects/part-02_2.model"));
        var config = new StreamReader(zip.GetEntry("Metadata/model_settings.config")!.Open()).ReadToEnd();
        // The second part sits on plate 2.
        Assert.Contains("plater_id\" value=\"2\"", config);
        // An identity rotation and a translation of (5, 5, 20), which is the centre of the second
        // box in its assembled place.
        Assert.Contains("transform=\"1 0 0 0 1 0 0 0 1 5 5 20\"", config);
    }

    [Fact]
    public void WritePlain_writes_the_parts_inline_without_plates()
    {
        using var dir = new Shapes.TempDir();
        MassingThreeMf.WritePlain(dir.File("model.3mf"), TwoParts, "House", Profile);

        using var zip = ZipFile.OpenRead(dir.File("model.3mf"));
        // There is no plate metadata, only three entries.
        Assert.Equal(["[Content_Types].xml", "_rels/.rels", "3D/3dmodel.model"], zip.Entries.Select(e => e.FullName));
        var model = new StreamReader(zip.GetEntry("3D/3dmodel.model")!.Open()).ReadToEnd();
        // Splitting on the triangle tag gives one piece more than there are triangles, so 2 × 12 =
        // 24.
        Assert.Equal(2 * 12, model.Split("<triangle ").Length - 1);
    }
}

/// <summary>Job: saving and loading a captured input (MassingInputFile).</summary>
public class MassingInputFileTests
{
    [Fact]
    public void Save_then_Load_gives_back_the_capture()
    {
        using var dir = new Shapes.TempDir();
        // SiteDetail and a clip box are set, so the file must keep both.
        var input = new MassingInput([new SourceMesh("k1", 7, "Walls", "Wall", [0, 0, 0, 1, 0, 0, 0, 1, 0], SiteDetail: true)],
            [new SourceProblem("k2", 8, "Doors", "Door", "No solid", true)], new Point3(1, 2, 3), 2, new Bounds(0, 0, 0, 5, 5, 5));

        MassingInputFile.Save(dir.File("capture.bin"), input);
        var back = MassingInputFile.Load(dir.File("capture.bin"));

        Assert.Equal(input.OriginMm, back.OriginMm);
        Assert.Equal(input.ClipMm, back.ClipMm);
        Assert.Equal(input.Meshes[0].Xyz, back.Meshes[0].Xyz);
        Assert.True(back.Meshes[0].SiteDetail);
        Assert.Equal(input.Problems, back.Problems);
    }

    [Fact]
    public void Load_rejects_a_file_of_another_kind()
    {
        using var dir = new Shapes.TempDir();
        // 64 zero bytes are not a capture file.
        File.WriteAllBytes(dir.File("other.bin"), new byte[64]);
        Assert.Throws<InvalidDataException>(() => MassingInputFile.Load(dir.File("other.bin")));
    }
}

/// <summary>Job: writing the whole model as one STL from its parts (WholeModelStl).</summary>
public class WholeModelStlTests
{
    [Fact]
    public void Write_joins_the_parts_at_their_offsets_in_one_stl()
    {
        using var dir = new Shapes.TempDir();
        var box = Shapes.BoxTriangles(0, 0, 0, 10, 10, 10);
        // The same box is placed at X 100 and at (120, 0, 5).
        PrintPart[] parts = [new("P0001", 1, new Point3(100, 0, 0), box, [1]), new("P0002", 1, new Point3(120, 0, 5), box, [2])];

        var result = WholeModelStl.Write(dir.File("whole.stl"), parts);

        Assert.Equal(24, result.Triangles);
        // The smallest offset becomes the common origin.
        Assert.Equal(new Point3(100, 0, 0), result.CommonOriginMm);
        // Relative to that origin the parts span 0 to 30 in X and 0 to 15 in Z.
        Assert.Equal(new Bounds(0, 0, 0, 30, 10, 15), result.DimensionsMm);
        // 84 + 50 × 24 = 1284 bytes.
        Assert.Equal(84 + 50 * 24, new FileInfo(dir.File("whole.stl")).Length);
    }

    [Fact]
    public void Write_needs_resolved_decisions_and_approval_above_512_parts()
    {
        using var dir = new Shapes.TempDir();
        var box = Shapes.BoxTriangles(0, 0, 0, 1, 1, 1);
        var issue = new RepresentationIssue(1, "Windows", "F", "T", RepresentationReason.UndersizedOpening, "", "");
        // 513 parts, one over the 512 limit.
        var many = Enumerable.Range(0, 513).Select(i => new PrintPart($"P{i:D4}", 1, new Point3(0, 0, 0), box, [])).ToArray();

        // A decision still on ChooseAction is unresolved and stops the write.
        Assert.Throws<ArgumentException>(() => WholeModelStl.Write(dir.File("a.stl"), many.Take(1).ToArray(),
            decisions: [new RepresentationDecision(issue, RepresentationAction.ChooseAction)]));
        var e = Assert.Throws<ArgumentException>(() => WholeModelStl.Write(dir.File("a.stl"), many));
        Assert.Contains("512", e.Message);
        // Neither refused write leaves a file.
        Assert.Empty(Directory.GetFiles(dir.Path));
    }
}

/// <summary>Job: writing the split parts as a ZIP with manifest and assembly guide (PrintPackage).</summary>
public class PrintPackageTests
{
    static readonly PrintProfile Profile = new(100, 256, 256, 256, 0.8);

    static (AnalysisReport, SplitPlan, PrintPart[]) Job()
    {
        var box = Shapes.BoxTriangles(0, 0, 0, 10, 10, 10);
        // A 2000 × 1000 × 1000 mm wall at 1:100 is 20 × 10 × 10 mm, which matches the plan bounds
        // and the two 10 mm parts side by side.
        var report = Analyzer.Analyze([new ModelElement(1, "Wall", "Walls", new Bounds(0, 0, 0, 2000, 1000, 1000), 300)], Profile);
        return (report, SplitPlanner.Create(new Bounds(0, 0, 0, 20, 10, 10), Profile, false),
            [new("P0001", 1, new Point3(0, 0, 0), box, [1]), new("P0002", 1, new Point3(10, 0, 0), box, [1])]);
    }

    [Fact]
    public void Write_zips_the_parts_with_manifest_and_assembly_guide()
    {
        using var dir = new Shapes.TempDir();
        var (report, plan, parts) = Job();

        PrintPackage.Write(dir.File("parts.zip"), "House", report, plan, parts, new Point3(0, 0, 0), ["Check the roof"]);

        using var zip = ZipFile.OpenRead(dir.File("parts.zip"));
        // Parts are named by their ids and are followed by the manifest and the assembly guide.
        Assert.Equal(["P0001.stl", "P0002.stl", "manifest.json", "assembly.html"], zip.Entries.Select(e => e.FullName));
        using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        var limits = manifest.RootElement.GetProperty("exportLimits");
        // The manifest records the export limits from ExportBudget.
        Assert.Equal(ExportBudget.MaxParts, limits.GetProperty("maxParts").GetInt32());
        Assert.Equal(ExportBudget.MaxTriangles, limits.GetProperty("maxTriangles").GetInt32());
        // The extra notes are written into the guide.
        Assert.Contains("Check the roof", new StreamReader(zip.GetEntry("assembly.html")!.Open()).ReadToEnd());
    }

    [Fact]
    public void Write_refuses_bad_part_ids_and_unresolved_decisions()
    {
        using var dir = new Shapes.TempDir();
        var (report, plan, parts) = Job();
        var issue = new RepresentationIssue(1, "Windows", "F", "T", RepresentationReason.UndersizedOpening, "", "");

        // A duplicated part id is refused.
        Assert.Throws<ArgumentException>(() => PrintPackage.Write(dir.File("a.zip"), "House", report, plan,
            [parts[0], parts[1] with { Id = "P0001" }], new Point3(0, 0, 0), []));
        // An unapproved replacement decision is refused.
        Assert.Throws<ArgumentException>(() => PrintPackage.Write(dir.File("a.zip"), "House", report, plan, parts,
            new Point3(0, 0, 0), [], representationDecisions: [new RepresentationDecision(issue, RepresentationAction.ReviewApproximateReplacements)]));
        // Neither refused package leaves a file.
        Assert.Empty(Directory.GetFiles(dir.Path));
    }
}
