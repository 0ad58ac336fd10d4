/*
 * Writes all components into one binary STL file, each placed by its assembly offset. After the
 * input checks, the combined bounds give an origin that shifts the model so its minimum corner
 * sits at zero. Output goes to a temporary file beside the target, which replaces the destination
 * only once writing completes.
 */
using System.Text;

namespace SolraZo.Core;
public static class WholeModelStl
{
    public static WholeModelResult Write(string destination, IReadOnlyList<PrintPart> components, Action<string>? progress = null, CancellationToken cancellation = default, bool largeExportApproved = false, IReadOnlyList<RepresentationDecision>? decisions = null)
    {
        // A null decisions list skips the resolution check, but any single unresolved entry
        // rejects the whole export.
        cancellation.ThrowIfCancellationRequested(); if (decisions is not null && decisions.Any(d => !RepresentationSession.IsResolved(d))) throw new ArgumentException("Resolve every representation issue before export.");
        long triangles = components.Sum(p => (long)p.Triangles.Count); ExportBudget.Check(components.Count, triangles);
        if (components.Count == 0 || triangles == 0) throw new ArgumentException("No geometry to export.");
        if (ExportBudget.RequiresReview(components.Count) && !largeExportApproved) throw new ArgumentException("Approve the export above 512 components before publishing.");
        var bounds = components.Select(p => { var b = PrintMesh.BoundsOf(p.Triangles); var o = p.AssemblyOffsetMm; return new Bounds(b.MinX + o.X, b.MinY + o.Y, b.MinZ + o.Z, b.MaxX + o.X, b.MaxY + o.Y, b.MaxZ + o.Z); }).ToArray();
        // Example: component boxes spanning X 10..40 and -20..5 give an origin X of -20 and an
        // extent X of 60.
        var origin = new Point3(bounds.Min(b=>b.MinX), bounds.Min(b=>b.MinY), bounds.Min(b=>b.MinZ));
        var extent = new Bounds(0,0,0,bounds.Max(b=>b.MaxX)-origin.X,bounds.Max(b=>b.MaxY)-origin.Y,bounds.Max(b=>b.MaxZ)-origin.Z);
        // The temp file shares the target's directory, and CreateNew fails rather than reuse an
        // existing file.
        var target = Path.GetFullPath(destination); var temp = Path.Combine(Path.GetDirectoryName(target)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) using (var writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                // The header is 80 bytes, zero-padded after the text, followed by the triangle
                // count as an unsigned 32-bit value.
                var header = new byte[80]; Encoding.ASCII.GetBytes("SolraZo whole model | millimetres | import at 100% | may have separate shells").CopyTo(header,0); writer.Write(header); writer.Write((uint)triangles);
                foreach (var p in components)
                {
                    cancellation.ThrowIfCancellationRequested(); progress?.Invoke("Writing whole-model component " + p.Id);
                    var offset = p.AssemblyOffsetMm - origin;
                    var transformed = p.Triangles.Select(t => new Triangle(Shift(t.A), Shift(t.B), Shift(t.C))).ToArray();
                    PrintMesh.Validate(transformed);
                    // Each 50-byte record holds the unit normal from the edge cross product, three
                    // float vertices and a zero attribute word; cancellation is polled every 4096
                    // triangles.
                    for (int i = 0; i < transformed.Length; i++) { if (i % 4096 == 0) cancellation.ThrowIfCancellationRequested(); var t = transformed[i]; var n = Point3.Cross(t.B-t.A,t.C-t.A); double l=n.Length; Write(new Point3(n.X/l,n.Y/l,n.Z/l),writer); Write(t.A,writer);Write(t.B,writer);Write(t.C,writer);writer.Write((ushort)0);}
                    Point3 Shift(Point3 p) => new Point3((float)(p.X+offset.X),(float)(p.Y+offset.Y),(float)(p.Z+offset.Z));
                }
            }
            // The target is replaced only after a last cancellation check; if anything throws
            // first, the finally block deletes the temp file.
            cancellation.ThrowIfCancellationRequested(); File.Move(temp,target,true);
            return new WholeModelResult(1, components.Count, triangles, origin, extent);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        static void Write(Point3 p,BinaryWriter w){w.Write((float)p.X);w.Write((float)p.Y);w.Write((float)p.Z);}
    }
}
