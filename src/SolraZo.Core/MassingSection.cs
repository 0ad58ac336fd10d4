using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SolraZo.Core;

/// <summary>
/// One horizontal cut through a solid and the two shells it leaves.
/// </summary>
public sealed record MassingSectionCut(
    MassingMesh Below,
    MassingMesh Above,
    MassingMesh Cap,
    double CapAreaMm2);

/// <summary>
/// Slices a solid on a horizontal plane into the part below it, the part above
/// it, and a filled cap that closes both up.
///
/// Triangles that cross the plane are split, and the segment each one leaves on
/// the plane is kept. The cap is then filled row by row: the crossings of each
/// row are sorted and paired up into spans inside the solid, and runs of rows
/// with the same span become one quad.
/// </summary>
public static class MassingSection
{
    /// <summary>
    /// Cuts <paramref name="mesh"/> at height <paramref name="z"/>.
    /// </summary>
    /// <param name="cell">
    /// Row spacing of the cap. A triangle already on the plane is counted below
    /// it.
    /// </param>
    public static MassingSectionCut Cut(MassingMesh mesh, double z, double cell,
        CancellationToken cancel = default)
    {
        if (cell <= 0) throw new ArgumentOutOfRangeException(nameof(cell));
        // The plane is raised a little, so triangles that merely touch it are
        // counted below it.
        var planeZ = z + cell * 0.001;

        var lower = new List<float>();
        var upper = new List<float>();
        // The segment each split triangle leaves on the plane, for the cap.
        var slivers = new List<(double ax, double ay, double bx, double by)>();

        var v = mesh.Vertices;
        var idx = mesh.Indices;
        var tri = new (double X, double Y, double Z)[3];

        for (var i = 0; i + 2 < idx.Length; i += 3)
        {
            // i steps by 3, so this fires only when i is a multiple of 196,608, which is once
            // every 65,536 triangles.
            if ((i & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();

            var n = 0;
            for (var k = 0; k < 3; k++)
            {
                var baseIndex = idx[i + k] * 3;
                tri[k] = (v[baseIndex], v[baseIndex + 1], v[baseIndex + 2]);
                if (tri[k].Z < planeZ) n++;
            }

            if (n == 3) { Add(lower, tri[0], tri[1], tri[2]); continue; }
            if (n == 0) { Add(upper, tri[0], tri[1], tri[2]); continue; }

            // One vertex on its own side of the plane: that vertex gets the
            // triangle to itself and the two crossing edges fan into a quad.
            var odd = n == 1;
            var start = 0;
            for (var k = 0; k < 3; k++)
            {
                // With one vertex below, that vertex is picked; with two below, the single vertex
                // above is picked.
                if ((tri[k].Z < planeZ) == odd) { start = k; break; }
            }
            var a = tri[start];
            var b = tri[(start + 1) % 3];
            var c = tri[(start + 2) % 3];
            var ab = At(a, b, planeZ);
            var ac = At(a, c, planeZ);

            // All three pieces keep the winding order of the original triangle.
            Add(odd ? lower : upper, a, ab, ac);
            var other = odd ? upper : lower;
            Add(other, ab, b, c);
            Add(other, ab, c, ac);
            // Each split triangle leaves exactly one segment, from the crossing on edge ab to the
            // one on edge ac.
            slivers.Add((ab.X, ab.Y, ac.X, ac.Y));
        }

        // The cap lies at the raised height, matching the split vertices, not at z itself.
        var (cap, capArea) = Fill(slivers, planeZ, cell, cancel);
        return new MassingSectionCut(Mesh(lower), Mesh(upper), cap, capArea);
    }

    private static (double X, double Y, double Z) At(
        (double X, double Y, double Z) a, (double X, double Y, double Z) b, double z)
    {
        // a and b lie on opposite sides of the raised plane, so b.Z never equals a.Z here and t
        // stays between 0 and 1.
        var t = (z - a.Z) / (b.Z - a.Z);
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, z);
    }

    private static void Add(List<float> list,
        (double X, double Y, double Z) a, (double X, double Y, double Z) b, (double X, double Y, double Z) c)
    {
        list.Add((float)a.X); list.Add((float)a.Y); list.Add((float)a.Z);
        list.Add((float)b.X); list.Add((float)b.Y); list.Add((float)b.Z);
        list.Add((float)c.X); list.Add((float)c.Y); list.Add((float)c.Z);
    }

    private static MassingMesh Mesh(List<float> list)
    {
        // No vertex is shared: 18 floats make 6 vertices with indices 0 to 5.
        var indices = new int[list.Count / 3];
        for (var i = 0; i < indices.Length; i++) indices[i] = i;
        return new MassingMesh(list.ToArray(), indices);
    }

    /// <summary>
    /// Closes the cut where it lies inside the solid, with one quad for each
    /// run of rows that share a span.
    /// </summary>
    private static (MassingMesh Quads, double Area) Fill(
        List<(double ax, double ay, double bx, double by)> segments,
        double z, double cell, CancellationToken cancel)
    {
        void Emit(List<float> quads, ref double area, (double X0, double X1) span, double y0, double y1)
        {
            float x0 = (float)span.X0, x1 = (float)span.X1;
            var a = (float)y0; var b = (float)y1; var c = (float)z;
            // Upward normal: counter-clockwise as seen from above.
            quads.AddRange(new[]
            {
                x0, a, c, x1, a, c, x1, b, c,
                x0, a, c, x1, b, c, x0, b, c,
            });
            area += (span.X1 - span.X0) * (y1 - y0);
        }

        var quads = new List<float>();
        double total = 0;
        if (segments.Count == 0) return (Mesh(quads), 0);

        var minY = segments.Min(s => Math.Min(s.ay, s.by));
        var maxY = segments.Max(s => Math.Max(s.ay, s.by));
        // Y from 0 to 10 with a cell of 3 gives 4 rows; there is at least one row even when every
        // segment is flat.
        var rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell));

        // Each row lists the segments whose Y range covers its mid-line.
        var perRow = new List<int>[rows];
        for (var s = 0; s < segments.Count; s++)
        {
            var seg = segments[s];
            var lo = Math.Min(seg.ay, seg.by);
            var hi = Math.Max(seg.ay, seg.by);
            // first and last bound the rows whose mid-line minY + (r + 0.5) * cell falls within
            // lo..hi.
            var first = Math.Max(0, (int)Math.Ceiling((lo - minY) / cell - 0.5));
            var last = Math.Min(rows - 1, (int)Math.Floor((hi - minY) / cell - 0.5));
            for (var r = first; r <= last; r++)
                (perRow[r] ??= new List<int>()).Add(s);
        }

        // Open runs: each span and the row edge it started at.
        var openRuns = new Dictionary<(double, double), double>();
        // Crossings of the current row, reused from row to row.
        var xs = new List<double>();

        // The extra pass at r == rows has no spans, so it closes every run still open at the top
        // edge.
        for (var r = 0; r <= rows; r++)
        {
            if ((r & 0x3FF) == 0) cancel.ThrowIfCancellationRequested();
            var y0 = minY + r * cell;

            var spans = new HashSet<(double, double)>();
            if (r < rows && perRow[r] != null)
            {
                var mid = minY + (r + 0.5) * cell;
                xs.Clear();
                foreach (var s in perRow[r])
                {
                    var seg = segments[s];
                    // Half-open test, so a segment ending on the mid-line is
                    // counted once.
                    var up = seg.ay <= mid && mid < seg.by;
                    var dn = seg.by <= mid && mid < seg.ay;
                    if (!up && !dn) continue;
                    // up or dn means ay and by differ, so the divisor is never zero.
                    xs.Add(seg.ax + (mid - seg.ay) * (seg.bx - seg.ax) / (seg.by - seg.ay));
                }
                // Sorted crossings pair up into the spans inside the solid.
                xs.Sort();
                // An unpaired last crossing is left out, and spans of 1e-6 or less are skipped.
                for (var i = 0; i + 1 < xs.Count; i += 2)
                {
                    if (xs[i + 1] - xs[i] <= 1e-6) continue;
                    // Rounded so the same span in the next row matches it.
                    spans.Add((Math.Round(xs[i], 4), Math.Round(xs[i + 1], 4)));
                }
            }

            // Close every run that stopped here.
            foreach (var key in openRuns.Keys.Where(s => !spans.Contains(s)).ToList())
            {
                // A run ends at the lower edge of the first row that no longer has its span.
                Emit(quads, ref total, key, openRuns[key], y0);
                openRuns.Remove(key);
            }

            // Runs that just started are measured from here.
            foreach (var s in spans)
                if (!openRuns.ContainsKey(s)) openRuns[s] = y0;
        }

        return (Mesh(quads), total);
    }
}
