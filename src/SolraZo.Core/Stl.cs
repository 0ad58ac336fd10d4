/*
 * Writes massing meshes as binary STL, either as one combined file or as a zip with one STL per
 * tile plus a manifest and a readme, and reads an STL back to check it. It also saves and loads a
 * binary capture of the input meshes. Both export methods write to a temporary file in the
 * destination's directory and move it over the destination only once the content is complete.
 * Before the move, the single-file export also reads the STL back and checks it. All vertices are
 * shifted so the minimum corner of the print bounds becomes the coordinate origin.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace SolraZo.Core;

public static class MassingStl
{
    /// <summary>
    /// Merges every tile's mesh into one STL and re-reads it through Verify. If the file is not
    /// watertight it throws, and the finally block deletes the temporary file, so the destination
    /// is left untouched. The summary reports one file.
    /// </summary>
    public static MassingExportSummary WriteWhole(string destination, MassingResult result,
        Action<string>? progress = null, CancellationToken cancel = default)
    {
        if (!result.Exportable)
            throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");

        var finalPath = Path.GetFullPath(destination);
        // The random name together with FileMode.CreateNew means an existing file is never opened
        // or overwritten. Keeping the file in the destination's directory keeps the later
        // File.Move on the same volume.
        var temp = Path.Combine(Path.GetDirectoryName(finalPath)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Example: if the print bounds minimum is (12, -5, 0), a vertex at (12, -5, 0) is written
        // as (0, 0, 0).
        var orgin = new Point3(result.PrintBoundsMm.MinX, result.PrintBoundsMm.MinY, result.PrintBoundsMm.MinZ);
        try
        {
            // The using block closes the stream before Verify opens the file again. The
            // FileShare.None handle would otherwise block that read.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
                Write(stream, result.Tiles.Select(t => t.Mesh).ToList(), orgin,
                    "SolraZo solid print model | millimetres | import at 100%", progress, cancel);

            progress?.Invoke("Verifying the saved STL");
            var check = Verify(temp, cancel);
            if (!check.Watertight)
                throw new InvalidOperationException($"The saved STL failed verification ({check.OpenOrNonManifoldEdges} open edges, {check.DegenerateTriangles} degenerate triangles). Nothing was published.");
            // This is the last cancellation point before the destination is replaced.
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, finalPath, true);
            return new MassingExportSummary(finalPath, 1, check.Triangles, check.Shells, check.Bounds, check);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Zips one STL per tile. Every part uses the same shared origin, so parts imported together
    /// sit in their assembled positions. The parts are not read back, so the summary is built from
    /// counts gathered while writing.
    /// </summary>
    public static MassingExportSummary WriteParts(string destination, MassingResult result,
        string project, PrintProfile profile, Action<string>? progress = null, CancellationToken cancel = default)
    {
        if (!result.Exportable)
            throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");

        var finalPath = Path.GetFullPath(destination);
        var temp = Path.Combine(Path.GetDirectoryName(finalPath)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        var origin = new Point3(result.PrintBoundsMm.MinX, result.PrintBoundsMm.MinY, result.PrintBoundsMm.MinZ);
        long emitted = 0; int shells = 0;
        try
        {
            using (var out1 = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var archive = new ZipArchive(out1, ZipArchiveMode.Create))
            {
                var parts = new List<object>();
                foreach (var tile in result.Tiles)
                {
                    cancel.ThrowIfCancellationRequested();
                    var name = $"part-{tile.Number:D2}.stl";
                    progress?.Invoke("Writing " + name);
                    var entry = archive.CreateEntry(name, CompressionLevel.Fastest);
                    // Each entry stream is disposed before the next CreateEntry, because a
                    // ZipArchive in Create mode allows only one open entry at a time. Progress is
                    // passed as null so only the per-part messages appear.
                    using (var es = entry.Open())
                        Write(es, new[] { tile.Mesh }, origin, $"SolraZo part {tile.Number} | millimetres | import at 100%", null, cancel);
                    emitted += tile.Mesh.TriangleCount; shells += tile.Check.Shells;
                    var b = tile.Check.Bounds;
                    parts.Add(new { file = name, column = tile.Column, row = tile.Row, layer = tile.Layer,
                        sizeMm = new { x = b.X, y = b.Y, z = b.Z },
                        assembledOriginMm = new { x = b.MinX - origin.X, y = b.MinY - origin.Y, z = b.MinZ - origin.Z },
                        triangles = tile.Mesh.TriangleCount, shells = tile.Check.Shells });
                }
                // Written after the loop so the parts list is complete. UTF8Encoding(false) writes
                // no byte-order mark.
                using (var manifest = new StreamWriter(archive.CreateEntry("manifest.json").Open(), new System.Text.UTF8Encoding(false)))
                    manifest.Write(JsonSerializer.Serialize(new
                    {
                        scaleModel = project, units = "millimetres", scale = "1:" + profile.Scale.ToString("g", CultureInfo.InvariantCulture), pitchMm = result.PitchMm,
                        parts,
                        instructions = "Every STL keeps its assembled position. Import all parts together to see the full model; print them separately and glue."
                    }, new JsonSerializerOptions { WriteIndented = true }));
                using (var readme = new StreamWriter(archive.CreateEntry("README.txt").Open(), new System.Text.UTF8Encoding(false)))
                {
                    readme.WriteLine(project + " - SolraZo print parts at 1:" + profile.Scale.ToString("g", CultureInfo.InvariantCulture));
                    readme.WriteLine($"{result.Tiles.Count} parts. Units: millimetres. Import at 100%.");
                    readme.WriteLine("Each STL keeps its assembled position: import all parts together to check the full model, then print them one by one and glue.");
                    // The "0.#" format keeps at most one decimal. Example: 12.34 prints as "12.3"
                    // and 40 prints as "40".
                    foreach (var t in result.Tiles) readme.WriteLine($"part-{t.Number:D2}.stl  column {t.Column}, row {t.Row}, layer {t.Layer}  {t.Check.Bounds.X:0.#} x {t.Check.Bounds.Y:0.#} x {t.Check.Bounds.Z:0.#} mm");
                }
            }
            // By this point the archive has been disposed, which finishes the zip. The file is
            // replaced only if no cancellation has arrived.
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, finalPath, true);
            var bounds = result.PrintBoundsMm;
            // This check is synthesized from the counts gathered while writing rather than read
            // from the archive. Its bounds run from zero to the print size, matching the shifted
            // coordinates.
            var check = new MeshCheck((int)emitted, 0, shells, 0, 0, true, 0, 0, new Bounds(0, 0, 0, bounds.X, bounds.Y, bounds.Z));
            return new MassingExportSummary(finalPath, result.Tiles.Count, emitted, shells, check.Bounds, check);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Writes one mesh with no origin shift, no progress reporting and no cancellation. It goes
    /// straight to the path with File.Create, which overwrites, with no temporary file.
    /// </summary>
    public static void WriteMesh(string path, MassingMesh mesh, string title = "SolraZo diagnostic mesh")
    {
        using var stream = File.Create(path);
        Write(stream, new[] { mesh }, new Point3(0, 0, 0), title, null, CancellationToken.None);
    }

    /// <summary>
    /// Binary STL layout: an 80-byte header, a uint32 triangle count, then 50 bytes per triangle.
    /// Each triangle holds a normal and three vertices as floats, followed by a 2-byte attribute.
    /// The method throws if there are zero triangles or more than uint.MaxValue.
    /// </summary>
    private static void Write(Stream stream, IReadOnlyList<MassingMesh> meshes, Point3 origin,
        string title, Action<string>? progress, CancellationToken cancel)
    {
        // The sum is taken as long, so many large meshes cannot overflow an int before the range
        // check.
        long total = meshes.Sum(m => (long)m.TriangleCount);
        if (total == 0) throw new InvalidOperationException("No triangles to write.");
        if (total > uint.MaxValue) throw new InvalidOperationException("Too many triangles for STL.");

        // leaveOpen keeps the caller's stream open, whether that is a file or a zip entry, so the
        // caller's own using block disposes it.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        var header = new byte[80];
        // Titles longer than 80 characters are cut to 80. Shorter titles leave the rest of the
        // header as zero bytes.
        System.Text.Encoding.ASCII.GetBytes(title.Length > 80 ? title[..80] : title).CopyTo(header, 0);
        writer.Write(header);
        writer.Write((uint)total);

        long written = 0;
        foreach (var mesh in meshes)
        {
            var v = mesh.Vertices;
            var idx = mesh.Indices;
            // The origin is converted to float once per mesh, and the subtraction happens in float
            // before anything is written.
            float ox = (float)origin.X, oy = (float)origin.Y, oz = (float)origin.Z;
            for (int t = 0; t < idx.Length; t += 3)
            {
                // The check runs whenever the counter's low 16 bits are zero, which is before the
                // first triangle and then every 65,536. Because of the post-increment, the first
                // message reads "1 / total".
                if ((written++ & 0xFFFF) == 0) { cancel.ThrowIfCancellationRequested(); progress?.Invoke($"Writing STL {written:N0} / {total:N0} triangles"); }
                // Indices are multiplied by 3 because Vertices is a flat x, y, z float array.
                int a = idx[t] * 3, b = idx[t + 1] * 3, c = idx[t + 2] * 3;
                float ax = v[a] - ox, ay = v[a + 1] - oy, az = v[a + 2] - oz;
                float bx = v[b] - ox, by = v[b + 1] - oy, bz = v[b + 2] - oz;
                float cx = v[c] - ox, cy = v[c + 1] - oy, cz = v[c + 2] - oz;
                // The normal is the cross product (b−a)×(c−a), computed in double. Its direction
                // follows the a, b, c winding by the right-hand rule.
                double ux = (double)(by - ay) * (cz - az) - (double)(bz - az) * (cy - ay);
                double uy = (double)(bz - az) * (cx - ax) - (double)(bx - ax) * (cz - az);
                double uz = (double)(bx - ax) * (cy - ay) - (double)(by - ay) * (cx - ax);
                double length = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                if (length == 0) length = 1; // a zero-area triangle gets a zero normal, not NaN
                writer.Write((float)(ux / length)); writer.Write((float)(uy / length)); writer.Write((float)(uz / length));
                writer.Write(ax); writer.Write(ay); writer.Write(az);
                writer.Write(bx); writer.Write(by); writer.Write(bz);
                writer.Write(cx); writer.Write(cy); writer.Write(cz);
                writer.Write((ushort)0);
            }
        }
    }

    /// <summary>
    /// Reads a binary STL and rebuilds it as a mesh in which each triangle has its own three
    /// vertices, so the indices simply run 0 to 3n−1. MeshCheck.Run then checks that mesh.
    /// </summary>
    public static MeshCheck Verify(string path, CancellationToken cancel = default)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        reader.ReadBytes(80);
        uint count = reader.ReadUInt32();
        // The file length must be exactly 84 + 50 × count. Example: 1,000 triangles need 50,084
        // bytes. The check runs before the arrays sized from count are allocated, and ulong
        // arithmetic keeps the product from overflowing.
        if (reader.BaseStream.Length != (long)(84UL + 50UL * count)) throw new InvalidDataException("STL length does not match its triangle count.");
        var vertices = new float[count * 9];
        var indices = new int[count * 3];
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFFFF) == 0) cancel.ThrowIfCancellationRequested();
            // The stored normal is skipped and never compared against the geometry.
            reader.ReadBytes(12);
            for (int j = 0; j < 9; j++) vertices[i * 9 + j] = reader.ReadSingle();
            reader.ReadUInt16();
            indices[i * 3] = i * 3; indices[i * 3 + 1] = i * 3 + 1; indices[i * 3 + 2] = i * 3 + 2;
        }
        return MeshCheck.Run(new MassingMesh(vertices, indices), cancel);
    }
}

/// <summary>
/// Saves and loads a binary capture of a MassingInput. Save and Load must keep the same field order
/// and version number. Strings are length-prefixed UTF-8, as written by BinaryWriter.
/// </summary>
public static class MassingInputFile
{
    const int Magic = 0x504D_414D;

    public static void Save(string path, MassingInput input)
    {
        using var writer = new BinaryWriter(File.Create(path), System.Text.Encoding.UTF8);
        writer.Write(Magic); writer.Write(1);
        writer.Write(input.OriginMm.X); writer.Write(input.OriginMm.Y); writer.Write(input.OriginMm.Z);
        writer.Write(input.SourceElements);
        writer.Write(input.Meshes.Count);
        foreach (var mesh in input.Meshes)
        {
            writer.Write(mesh.Key); writer.Write(mesh.ElementId); writer.Write(mesh.Category); writer.Write(mesh.Name);
            writer.Write(mesh.Xyz.Length);
            foreach (var f in mesh.Xyz) writer.Write(f);
        }
        // The problem list goes last, stored as a single JSON string.
        writer.Write(JsonSerializer.Serialize(input.Problems));
    }

    public static MassingInput Load(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8);
        // The version is read only if the magic value matched, because || short-circuits.
        if (reader.ReadInt32() != Magic || reader.ReadInt32() != 1) throw new InvalidDataException("Not a SolraZo capture file.");
        var origin = new Point3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        int sourceElements = reader.ReadInt32();
        int n = reader.ReadInt32();
        // Each mesh needs at least one byte, so a count larger than the remaining bytes means the
        // file is corrupt. Checking it first stops a huge list capacity from being allocated.
        if (n < 0 || n > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new InvalidDataException("Not a SolraZo capture file.");
        var meshes = new List<SourceMesh>(n);
        for (int i = 0; i < n; i++)
        {
            var key = reader.ReadString();
            var id = reader.ReadInt64();
            var cat = reader.ReadString();
            var name = reader.ReadString();
            var count = reader.ReadInt32();
            // The count is bounded by the remaining bytes divided by 4, so the float array can
            // never be larger than the file could hold.
            if (count < 0 || count > (reader.BaseStream.Length - reader.BaseStream.Position) / sizeof(float))
                throw new InvalidDataException("Not a SolraZo capture file.");
            var xyz = new float[count];
            for (int j = 0; j < count; j++) xyz[j] = reader.ReadSingle();
            meshes.Add(new SourceMesh(key, id, cat, name, xyz, false));
        }
        // A JSON null deserializes to an empty list rather than null.
        var problems = JsonSerializer.Deserialize<List<SourceProblem>>(reader.ReadString()) ?? new();
        return new MassingInput(meshes, problems, origin, sourceElements);
    }
}
