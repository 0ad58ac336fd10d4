/*
 * Writes print meshes as binary STL and checks STL files by reading them back. WriteWhole streams
 * every tile mesh into one STL in a temporary file beside the destination. It re-reads that file
 * through Verify and moves it over the destination only if it is watertight. WriteParts instead
 * writes a zip holding one STL per tile plus a manifest and a README, and moves it into place
 * without re-reading it. Both shift vertices by the print bounds minimum so all parts share one
 * frame, and both delete the temporary file in a finally block. A throw or a cancellation before
 * the move therefore leaves the destination as it was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SolraZo.Core;

public static class MassingStl
{
    /// <summary>
    /// Throws before creating any file if the result is not exportable. The summary reports one
    /// file and takes its counts and bounds from re-reading the saved STL, not from the in-memory
    /// meshes.
    /// </summary>
    public static MassingExportSummary WriteWhole(string destination, MassingResult result, Action<string>? progress = null, CancellationToken cancel = default)
    {
        if (!result.Exportable) throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");
        var dest = Path.GetFullPath(destination);
        // The temporary file sits in the destination's own directory, so the final move is a
        // rename within one volume. The random name keeps parallel exports from colliding.
        var temp = Path.Combine(Path.GetDirectoryName(dest)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Using the minimum corner as origin puts the model's lowest corner at 0,0,0. Example:
        // with a minimum of (120, -40, 5), a vertex at (130, 0, 5) is written as (10, 40, 0).
        var origin = new Point3(result.PrintBoundsMm.MinX, result.PrintBoundsMm.MinY, result.PrintBoundsMm.MinZ);
        try
        {
            // CreateNew throws if a file of that name already exists instead of overwriting it.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                Write(stream, result.Tiles.Select(t => t.Mesh).ToList(), origin, "SolraZo solid print model | millimetres | import at 100%", progress, cancel);
            }
            progress?.Invoke("Verifying the saved STL");
            // Verification runs on the bytes actually written, not on the meshes they came from.
            var verified = Verify(temp, cancel);
            if (!verified.Watertight) throw new InvalidOperationException($"The saved STL failed verification ({verified.OpenOrNonManifoldEdges} open edges, {verified.DegenerateTriangles} degenerate triangles). Nothing was published.");
            // This is the last cancellation point; once the move is done, the export counts as
            // published.
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, dest, overwrite: true);
            return new MassingExportSummary(dest, 1, verified.Triangles, verified.Shells, verified.Bounds, verified);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Project and profile feed only the manifest and README text. The summary is built from each
    /// tile's own check, not by re-reading the zip.
    /// </summary>
    public static MassingExportSummary WriteParts(string destination, MassingResult result, string project, PrintProfile profile, Action<string>? progress = null, CancellationToken cancel = default)
    {
        if (!result.Exportable) throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");
        var dest = Path.GetFullPath(destination);
        var temp = Path.Combine(Path.GetDirectoryName(dest)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        var origin = new Point3(result.PrintBoundsMm.MinX, result.PrintBoundsMm.MinY, result.PrintBoundsMm.MinZ);
        long triangles = 0; int shells = 0;
        try
        {
            // The zip must be disposed, which finishes the archive, before the move below. That is
            // why the move sits after this block.
            using (var zipStream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                var partEntries = new List<object>();
                // Any named tile selects the per-storey wording in the manifest rule and the
                // README.
                bool named = result.Tiles.Any(t => t.Name.Length > 0);
                // In the plan model each storey produces a lower and an upper part (a section at
                // plan height); say so in the README so someone printing by hand is not surprised.
                bool plan = result.Tiles.Any(t => t.Name.EndsWith(" upper walls", StringComparison.Ordinal));
                foreach (var tile in result.Tiles)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Numbers stay in file order, which is also the print and layout order.
                    var fileName = PartFileName(tile);
                    progress?.Invoke("Writing " + fileName);
                    using (var part = zip.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Fastest).Open())
                        Write(part, new[] { tile.Mesh }, origin, $"SolraZo part {tile.Number} | millimetres | import at 100%", null, cancel);
                    triangles += tile.Mesh.TriangleCount;
                    shells += tile.Check.Shells;
                    var b = tile.Check.Bounds;
                    partEntries.Add(new
                    {
                        File = fileName,
                        Storey = tile.Name,
                        Column = tile.Column,
                        Row = tile.Row,
                        Layer = tile.Layer,
                        SizeMm = new { b.X, b.Y, b.Z },
                        PositionMm = new { X = b.MinX - origin.X, Y = b.MinY - origin.Y, Z = b.MinZ - origin.Z },
                        Triangles = tile.Mesh.TriangleCount,
                        Pieces = tile.Check.Shells,
                    });
                }
                // Kit pieces record the file name of the tile whose number matches their plate, or
                // an empty string when none matches.
                using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
                    writer.Write(JsonSerializer.Serialize(new
                    {
                        Project = project,
                        Units = "millimetres",
                        Scale = "1:" + profile.Scale.ToString("g", CultureInfo.InvariantCulture),
                        DetailMm = result.PitchMm,
                        Parts = partEntries,
                        Kit = result.KitPieces.Select(k => new { k.Number, k.Name, k.Floor,
                            Plate = result.Tiles.FirstOrDefault(t => t.Number == k.Plate) is { } kp ? PartFileName(kp) : "",
                            k.Outline, k.ElementId }),
                        Rule = plan
                            ? "Plan model: each storey is cut at plan height as well as under its slab. Every STL keeps its assembled position. Print each flat side down and stack them in file order; lift off the parts above a cut to show that floor's plan."
                            : named
                            ? "Smart split: one part per storey and the roof, each cut just under its slab. Every STL keeps its assembled position. Print each flat side down and stack them in file order; the pegs fit one way only."
                            : "Every STL keeps its assembled position. Import all parts together to see the full model; print them separately and glue.",
                    }, new JsonSerializerOptions { WriteIndented = true }));
                using (var readme = new StreamWriter(zip.CreateEntry("README.txt").Open(), new UTF8Encoding(false)))
                {
                    readme.WriteLine($"{project} - SolraZo print parts at 1:{profile.Scale.ToString("g", CultureInfo.InvariantCulture)}");
                    readme.WriteLine($"{result.Tiles.Count} parts. Units: millimetres. Import at 100%.");
                    if (plan)
                    {
                        readme.WriteLine("Plan model: each floor is its own part (its slab and the walls up to the plan cut), and the walls above the cut are another part (\"upper walls\").");
                        readme.WriteLine("Print every part flat side down: floors on their slab, upper walls on their cut edge (the side with the holes, if any, goes on the bed).");
                        readme.WriteLine("Stack them in file order: part-01 at the bottom. Lift off everything above a floor to show its plan, with the rooms open from above.");
                        readme.WriteLine("Each STL keeps its assembled position: import all parts together to check the full model.");
                    }
                    else if (named)
                    {
                        readme.WriteLine("Smart split: each floor and the roof is its own part, cut just under its slab, so it prints standing on that slab with few or no supports.");
                        readme.WriteLine("Print every part flat side down (the side with the holes, or the bottom of Floor 1, goes on the bed).");
                        readme.WriteLine("Stack them in file order: part-01 at the bottom. Pegs on top of each part fit the holes in the part above; one peg is larger, so each part only fits one way round.");
                        readme.WriteLine("Each STL keeps its assembled position: import all parts together to check the full model.");
                    }
                    else
                    {
                        readme.WriteLine("Each STL keeps its assembled position: import all parts together to check the full model, then print them one by one and glue.");
                    }
                    // Only tiles above layer 0 are listed here. Layer-0 tiles are the furniture
                    // plates listed in the kit section below.
                    foreach (var tile in result.Tiles)
                        if (tile.Layer > 0) readme.WriteLine($"{PartFileName(tile)}  {(tile.Name.Length > 0 ? tile.Name + ", " : "")}column {tile.Column}, row {tile.Row}, layer {tile.Layer}  {tile.Check.Bounds.X:0.#} x {tile.Check.Bounds.Y:0.#} x {tile.Check.Bounds.Z:0.#} mm");
                    var kit = result.KitPieces;
                    if (kit.Count > 0)
                    {
                        readme.WriteLine();
                        int plateCount = result.Tiles.Count(t => t.Layer == 0);
                        readme.WriteLine($"Furniture kit: {kit.Count} piece{(kit.Count == 1 ? "" : "s")} on {plateCount} plate{(plateCount == 1 ? "" : "s")}, one floor per plate. Print each plate as it is: the pieces already stand base down.");
                        readme.WriteLine("Each piece goes into the matching outline cut into its floor; the outline carries the piece's number, and pieces with a flat base also have it on their underside. Identical pieces share a number, so any of them fits.");
                        foreach (var plate in result.Tiles.Where(t => t.Layer == 0))
                            readme.WriteLine($"{PartFileName(plate)}  {plate.Name}  {plate.Check.Shells} piece{(plate.Check.Shells == 1 ? "" : "s")}");
                        readme.WriteLine("Number  Piece  Floor  Plate");
                        // Pieces sharing a number are printed as one row in ascending number
                        // order. Example: three chairs numbered 4 give one row ending in "(x3)".
                        // Their plates are joined as distinct file names, with "-" where no tile
                        // matches.
                        foreach (var g in kit.GroupBy(k => k.Number).OrderBy(g => g.Key))
                        {
                            var first = g.First();
                            string plate = string.Join(", ", g.Select(k => k.Plate)
                                .Distinct().Select(n =>
                                {
                                    var tile = result.Tiles.FirstOrDefault(t => t.Number == n);
                                    return tile is null ? "-" : PartFileName(tile);
                                }));
                            // An empty floor name is shown as "-", and repeated floors are listed
                            // once.
                            string floor = string.Join(", ", g.Select(k => k.Floor.Length > 0 ? k.Floor : "-").Distinct());
                            // The notes are added if any piece in the group lacks an outline or is
                            // flagged too small.
                            readme.WriteLine($"{g.Key,6}  {first.Name}{(g.Count() > 1 ? $" (x{g.Count()})" : "")}  {floor}  {plate}{(g.Any(k => !k.Outline) ? "  (no outline: place by eye)" : "")}{(g.Any(k => k.TooSmall) ? "  (very small)" : "")}");
                        }
                    }
                }
            }
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, dest, overwrite: true);
            var bounds = result.PrintBoundsMm;
            // The summary check is built from the running totals and the print size rather than by
            // re-reading the zip. Its bounds run from 0 to the print size because every part was
            // shifted by the minimum corner.
            var summaryCheck = new MeshCheck((int)triangles, 0, shells, 0, 0, true, 0, 0, new Bounds(0, 0, 0, bounds.X, bounds.Y, bounds.Z));
            return new MassingExportSummary(dest, result.Tiles.Count, triangles, shells, summaryCheck.Bounds, summaryCheck);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes one mesh straight to the given path with no shift, temporary file or verification,
    /// replacing any existing file.
    /// </summary>
    public static void WriteMesh(string path, MassingMesh mesh, string title = "SolraZo diagnostic mesh")
    {
        using var stream = File.Create(path);
        Write(stream, new[] { mesh }, new Point3(0, 0, 0), title, null, CancellationToken.None);
    }

    /// <summary>Writes one or more meshes as a single binary STL. <paramref name="origin"/> is subtracted from
    /// every vertex before it is written, so several parts can share one coordinate frame.</summary>
    static void Write(Stream stream, IReadOnlyList<MassingMesh> meshes, Point3 origin, string title, Action<string>? progress, CancellationToken cancel)
    {
        // The sum is taken as a long so that many large meshes cannot overflow int before the
        // limit check.
        long triangles = meshes.Sum(m => (long)m.TriangleCount);
        if (triangles == 0) throw new InvalidOperationException("No triangles to write.");
        // The STL triangle count field is a 32-bit unsigned integer, and an empty STL is refused.
        if (triangles > uint.MaxValue) throw new InvalidOperationException("Too many triangles for STL.");

        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        // The header is 80 bytes, zero-padded. Titles are cut to 80 characters, and ASCII encoding
        // writes one byte per character, so the title always fits.
        var header = new byte[80];
        Encoding.ASCII.GetBytes(title.Length > 80 ? title.Substring(0, 80) : title).CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)triangles);
        long written = 0;
        foreach (var mesh in meshes)
        {
            var vertices = mesh.Vertices;
            var indices = mesh.Indices;
            float ox = (float)origin.X, oy = (float)origin.Y, oz = (float)origin.Z;
            for (int t = 0; t < indices.Length; t += 3)
            {
                // Post-increment fires this at triangles 0, 65536, 131072 and so on. The message
                // shows the count after the increment, for example 1 and then 65537.
                if ((written++ & 0xFFFF) == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    progress?.Invoke($"Writing STL {written:N0} / {triangles:N0} triangles");
                }
                // Indices count vertices, and each vertex takes three floats in the flat array, so
                // index 5 starts at float 15.
                int ia = indices[t] * 3, ib = indices[t + 1] * 3, ic = indices[t + 2] * 3;
                float ax = vertices[ia] - ox, ay = vertices[ia + 1] - oy, az = vertices[ia + 2] - oz;
                float bx = vertices[ib] - ox, by = vertices[ib + 1] - oy, bz = vertices[ib + 2] - oz;
                float cx = vertices[ic] - ox, cy = vertices[ic + 1] - oy, cz = vertices[ic + 2] - oz;
                // The normal is the cross product (b - a) x (c - a), computed in double. Example:
                // a (0,0,0), b (1,0,0), c (0,1,0) gives (0,0,1), so counter-clockwise winding seen
                // from outside points it outward.
                double nx = (double)(by - ay) * (cz - az) - (double)(bz - az) * (cy - ay);
                double ny = (double)(bz - az) * (cx - ax) - (double)(bx - ax) * (cz - az);
                double nz = (double)(bx - ax) * (cy - ay) - (double)(by - ay) * (cx - ax);
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length == 0) length = 1; // a zero-area triangle gets a zero normal, not NaN
                writer.Write((float)(nx / length));
                writer.Write((float)(ny / length));
                writer.Write((float)(nz / length));
                writer.Write(ax); writer.Write(ay); writer.Write(az);
                writer.Write(bx); writer.Write(by); writer.Write(bz);
                writer.Write(cx); writer.Write(cy); writer.Write(cz);
                // The attribute byte count is always zero.
                writer.Write((ushort)0);
            }
        }
    }

    /// <summary>
    /// Rebuilds a mesh from the file's positions alone, with three fresh vertices per triangle and
    /// sequential indices, and hands it to MeshCheck.Run. The stored normals and attribute bytes
    /// are read and discarded.
    /// </summary>
    public static MeshCheck Verify(string path, CancellationToken cancel = default)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        reader.ReadBytes(80);
        uint count = reader.ReadUInt32();
        // A binary STL is an 84-byte header plus count plus 50 bytes per triangle. Example: 1000
        // triangles must give exactly 50084 bytes, so a truncated or padded file is rejected.
        if (reader.BaseStream.Length != 84L + 50L * count) throw new InvalidDataException("STL length does not match its triangle count.");
        var vertices = new float[(int)count * 9];
        var indices = new int[(int)count * 3];
        for (int i = 0; i < count; i++)
        {
            if ((i & 65535) == 0) cancel.ThrowIfCancellationRequested();
            reader.ReadBytes(12);
            for (int j = 0; j < 9; j++) vertices[i * 9 + j] = reader.ReadSingle();
            reader.ReadUInt16();
            indices[i * 3] = i * 3;
            indices[i * 3 + 1] = i * 3 + 1;
            indices[i * 3 + 2] = i * 3 + 2;
        }
        return MeshCheck.Run(new MassingMesh(vertices, indices), cancel);
    }

    /// <summary>The name a part is saved under inside the bundle.</summary>
    internal static string PartFileName(MassingTile tile) =>
        tile.Name.Length > 0
            ? $"part-{tile.Number:D2}-{tile.Name.ToLowerInvariant().Replace(' ', '-')}.stl"
            : $"part-{tile.Number:D2}.stl";
}
