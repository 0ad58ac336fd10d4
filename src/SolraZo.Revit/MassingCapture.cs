using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// Reads the included elements' geometry into the engine's input, in model millimetres: one mesh per
/// element, moved by its link transform (and into the clip box's frame when there is one), marked when
/// it is site detail, with a railing's path. What the user chose in the studio (undersides to keep,
/// openings) is not in the model, so the studio adds it.
/// </summary>
internal static class MassingCapture
{
    /// <summary>Revit's internal unit is the foot.</summary>
    private const double MillimetresPerFoot = 304.8;

    /// <summary>How long the capture took, and how many elements it read.</summary>
    public sealed record Timing(TimeSpan Elapsed, int Elements);

    /// <summary>
    /// The included elements among the collected sources. Curtain panels and mullions of an included
    /// curtain wall are left to their wall; with nothing included the list is empty.
    /// </summary>
    public static List<SourceResolvedElement> Included(Document doc, IReadOnlyList<ScopeDecision> decisions,
        IReadOnlyDictionary<string, SourceResolvedElement> available)
    {
        var included = decisions.Where(d => d.Choice == ScopeChoice.Include).ToList();
        return included.Count == 0 ? [] : ArchitectureScope.Resolve(included, available);
    }

    /// <summary>
    /// An element whose geometry cannot be read, or that has none, is listed as a problem and left out.
    /// With a clip box, coordinates are taken in the box's frame, where the box is axis-aligned.
    /// </summary>
    public static MassingInput Read(IReadOnlyList<SourceResolvedElement> included, Action<string> progress,
        CancellationToken cancel, out Timing timing, BoundingBoxXYZ? clip = null)
    {
        var watch = Stopwatch.StartNew();
        using var frame = clip?.Transform.Inverse ?? Transform.Identity;
        var meshes = new List<SourceMesh>();
        var problems = new List<SourceProblem>();
        for (int i = 0; i < included.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (i % 200 == 0) progress($"Reading geometry {i:N0} / {included.Count:N0}");
            var source = included[i];
            var e = source.Element;
            string category = e.Category?.Name ?? "Unknown";
            using var place = frame.Multiply(source.AccumulatedTransform);
            var xyz = new List<float>();
            try
            {
                using var options = new Options { DetailLevel = ViewDetailLevel.Fine };
                using var geometry = e.get_Geometry(options);
                if (geometry is not null) Visit(e, geometry, place, xyz);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                problems.Add(new SourceProblem(source.SourceKey, e.Id.Value, category, e.Name, ex.Message, true));
                continue;
            }
            if (xyz.Count == 0)
            {
                problems.Add(new SourceProblem(source.SourceKey, e.Id.Value, category, e.Name, "No geometry to print.", true));
                continue;
            }
            meshes.Add(new SourceMesh(source.SourceKey, e.Id.Value, category, e.Name, xyz.ToArray(),
                RevitSourceCollector.IsSiteDetail(e, source.IsSite),
                RailPath: e is Railing railing ? RailPath(railing, place) : null));
        }
        var all = meshes.SelectMany(m => m.Xyz).ToArray();
        // The origin is the lowest corner of what was captured.
        var origin = all.Length == 0 ? new Point3(0, 0, 0) : new Point3(
            Enumerable.Range(0, all.Length / 3).Min(v => all[3 * v]),
            Enumerable.Range(0, all.Length / 3).Min(v => all[3 * v + 1]),
            Enumerable.Range(0, all.Length / 3).Min(v => all[3 * v + 2]));
        var clipMm = clip is null ? null : new Bounds(clip.Min.X * MillimetresPerFoot, clip.Min.Y * MillimetresPerFoot,
            clip.Min.Z * MillimetresPerFoot, clip.Max.X * MillimetresPerFoot, clip.Max.Y * MillimetresPerFoot, clip.Max.Z * MillimetresPerFoot);
        timing = new Timing(watch.Elapsed, included.Count);
        return new MassingInput(meshes, problems, origin, included.Count, clipMm);
    }

    /// <summary>Door swing and clearance geometry is left out at every level, as the other readers do.</summary>
    private static void Visit(Element owner, GeometryElement items, Transform place, List<float> xyz)
    {
        foreach (GeometryObject item in items)
        {
            if (DoorGeometryFilter.Exclude(owner, item)) continue;
            if (item is Solid solid)
                foreach (Face face in solid.Faces)
                {
                    using var mesh = face.Triangulate();
                    Add(mesh, place, xyz);
                }
            else if (item is Mesh mesh)
                Add(mesh, place, xyz);
            else if (item is GeometryInstance instance)
            {
                using var nested = instance.GetInstanceGeometry();
                if (nested is not null) Visit(owner, nested, place, xyz);
            }
        }
    }

    private static void Add(Mesh mesh, Transform place, List<float> xyz)
    {
        for (int i = 0; i < mesh.NumTriangles; i++)
            for (int v = 0; v < 3; v++)
                Add(place.OfPoint(mesh.get_Triangle(i).get_Vertex(v)), xyz);
    }

    private static void Add(XYZ p, List<float> xyz)
    {
        xyz.Add((float)(p.X * MillimetresPerFoot));
        xyz.Add((float)(p.Y * MillimetresPerFoot));
        xyz.Add((float)(p.Z * MillimetresPerFoot));
    }

    /// <summary>The railing's path as a polyline through its curves' ends.</summary>
    private static float[]? RailPath(Railing railing, Transform place)
    {
        var curves = railing.GetPath();
        if (curves.Count == 0) return null;
        var xyz = new List<float>();
        foreach (var point in curves.Select(c => c.GetEndPoint(0)).Append(curves[^1].GetEndPoint(1)))
            Add(place.OfPoint(point), xyz);
        return xyz.ToArray();
    }
}
