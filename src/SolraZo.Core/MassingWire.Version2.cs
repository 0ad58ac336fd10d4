/*
 * Serializes the messages exchanged between Revit and the engine worker. A versioned request
 * carries the print profile, options, cell limit, origin, source meshes and source problems. A
 * versioned result carries tiles, grid statistics, notes, stage timings, sealed regions and
 * preview meshes. License-status and error messages have no header. Each writer has a reader twin
 * that must consume the same fields in the same order and types, because nothing in the stream
 * names a field. The private primitive pairs at the bottom are shared by both directions, so a
 * change to one side of a pair needs the same change in its twin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolraZo.Core
{
    // Binary framing for the engine worker: a request blob goes in, a result
    // or an error blob comes back.
    public static class MassingWire
    {
        /// <summary>
        /// Requests and results start with different constants, so a blob of one kind fails the
        /// other reader's check. Version follows each constant and must match exactly on read, so
        /// any layout change has to update both sides together.
        /// </summary>
        const int RequestMagic = 0x51504D4D;
        const int ResultMagic = 0x52504D4D;
        const int Version = 2;

        // ----- request: Revit -> engine -----

        public static byte[] Request(MassingInput input, PrintProfile profile,
            MassingOptions options, long maxCells)
        {
            // The inner using disposes, and so flushes, the writer before ToArray runs. leaveOpen
            // keeps the outer using as the stream's owner.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                {
                    w.Write(RequestMagic);
                    w.Write(Version);
                    // ReadRequest reads these back as six doubles followed by the printer string,
                    // in this exact order.
                    w.Write(profile.Scale);
                    w.Write(profile.BedX);
                    w.Write(profile.BedY);
                    w.Write(profile.BedZ);
                    w.Write(profile.MinWall);
                    w.Write(profile.Nozzle);
                    w.Write(profile.Printer);
                    // An optional value costs a flag byte plus eight bytes, whether or not it is
                    // set.
                    Nullable(w, options.PitchMm);
                    Nullable(w, options.SealGapsMm);
                    // The enum travels as its int value and is cast back on read.
                    w.Write((int)options.ThinParts);
                    w.Write(options.SplitToFit);
                    w.Write(options.FlatBase);
                    w.Write(options.SiteReliefMm);
                    w.Write(maxCells);
                    Point3 o = input.OriginMm;
                    w.Write(o.X); w.Write(o.Y); w.Write(o.Z);
                    // SourceElements sits before the mesh count. ReadRequest reads it into count
                    // and passes it as the last MassingInput argument.
                    w.Write(input.SourceElements);
                    w.Write(input.Meshes.Count);
                    foreach (SourceMesh m in input.Meshes)
                    {
                        w.Write(m.Key);
                        w.Write(m.ElementId);
                        w.Write(m.Category);
                        w.Write(m.Name);
                        // Vertex coordinates go as a length-prefixed block of raw floats.
                        Floats(w, m.Xyz);
                        w.Write(m.SiteDetail);
                    }
                    w.Write(input.Problems.Count);
                    foreach (SourceProblem p in input.Problems)
                    {
                        w.Write(p.Key);
                        w.Write(p.ElementId);
                        w.Write(p.Category);
                        w.Write(p.Name);
                        w.Write(p.Problem);
                        w.Write(p.Omitted);
                    }
                }
                return ms.ToArray();
            }
        }

        // ----- request: engine side -----

        public static (MassingInput Input, PrintProfile Profile, MassingOptions Options,
            long MaxCells) ReadRequest(ReadOnlySpan<byte> bytes)
        {
            // A ReadOnlySpan cannot back a MemoryStream, so the bytes are first copied into an
            // array.
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8))
            {
                // The || short-circuits, so the version is read only when the magic matched.
                // Either mismatch throws before any payload is interpreted.
                if (r.ReadInt32() != RequestMagic || r.ReadInt32() != Version)
                    throw new InvalidDataException("Engine request format mismatch.");
                // C# evaluates arguments left to right, so these reads happen in written order.
                // Reordering the arguments here, or the writes above, silently shifts every later
                // field.
                PrintProfile profile = new PrintProfile(
                    r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
                    r.ReadDouble(), r.ReadDouble(), r.ReadString());
                MassingOptions options = new MassingOptions(
                    Nullable(r), Nullable(r), (ThinPartPolicy)r.ReadInt32(),
                    r.ReadBoolean(), r.ReadBoolean(), r.ReadDouble());
                long maxCells = r.ReadInt64();
                Point3 origin = new Point3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
                int count = r.ReadInt32();
                // This count is the mesh count. The Int32 read just before it is the
                // SourceElements value.
                SourceMesh[] meshes = new SourceMesh[r.ReadInt32()];
                for (int i = 0; i < meshes.Length; i++)
                    meshes[i] = new SourceMesh(r.ReadString(), r.ReadInt64(), r.ReadString(),
                        r.ReadString(), Floats(r), r.ReadBoolean());
                SourceProblem[] problems = new SourceProblem[r.ReadInt32()];
                for (int i = 0; i < problems.Length; i++)
                    problems[i] = new SourceProblem(r.ReadString(), r.ReadInt64(), r.ReadString(),
                        r.ReadString(), r.ReadString(), r.ReadBoolean());
                MassingInput input = new MassingInput(meshes, problems, origin, count);
                return (input, profile, options, maxCells);
            }
        }

        // ----- result -----

        public static byte[] Result(MassingResult x)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
                {
                    w.Write(ResultMagic);
                    w.Write(Version);
                    // Each tile is four Int32s (number, column, row, layer), then its mesh, its
                    // check and its bounds box.
                    w.Write(x.Tiles.Count);
                    foreach (MassingTile t in x.Tiles)
                    {
                        w.Write(t.Number);
                        w.Write(t.Column);
                        w.Write(t.Row);
                        w.Write(t.Layer);
                        Mesh(w, t.Mesh);
                        Check(w, t.Check);
                        Box(w, t.BoundsMm);
                    }
                    w.Write(x.PitchMm);
                    w.Write(x.SealGapsMm);
                    w.Write((int)x.ThinParts);
                    // The grid sizes are read back as Int32s and the six cell totals as Int64s, so
                    // the result's fields must keep those widths.
                    w.Write(x.GridX); w.Write(x.GridY); w.Write(x.GridZ);
                    w.Write(x.SurfaceCells); w.Write(x.FilledCells); w.Write(x.SealedCells);
                    w.Write(x.ThickenedCells); w.Write(x.RepairCells); w.Write(x.SolidCells);
                    Box(w, x.PrintBoundsMm);
                    w.Write(x.Notes.Count);
                    foreach (MassingNote n in x.Notes)
                    {
                        w.Write(n.Code);
                        w.Write((int)n.Kind);
                        w.Write(n.Title);
                        w.Write(n.Detail);
                        w.Write(n.ElementIds.Count);
                        foreach (long id in n.ElementIds) w.Write(id);
                    }
                    w.Write(x.Stages.Count);
                    foreach (MassingStage s in x.Stages)
                    {
                        w.Write(s.Name);
                        w.Write(s.Seconds);
                    }
                    // PeakManagedBytes is read back as an Int64.
                    w.Write(x.PeakManagedBytes);
                    w.Write(x.SealedRegionsMm.Count);
                    foreach (Bounds b in x.SealedRegionsMm) Box(w, b);
                    // The preview meshes go in the order Model, Thickened, Sealed, which is the
                    // order of the MassingPreview constructor in ReadResult.
                    Mesh(w, x.Preview.Model);
                    Mesh(w, x.Preview.Thickened);
                    Mesh(w, x.Preview.Sealed);
                    w.Write(x.Preview.Factor);
                }
                return ms.ToArray();
            }
        }

        // ----- result: Revit side -----

        public static MassingResult ReadResult(ReadOnlySpan<byte> bytes)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8))
            {
                if (r.ReadInt32() != ResultMagic || r.ReadInt32() != Version)
                    throw new InvalidDataException("Engine result format mismatch.");
                MassingTile[] tiles = new MassingTile[r.ReadInt32()];
                for (int i = 0; i < tiles.Length; i++)
                    tiles[i] = new MassingTile(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                        Mesh(r), Check(r), Box(r));
                // Declarations with several initialisers run left to right, which keeps the reads
                // in stream order.
                double pitch = r.ReadDouble(), seal = r.ReadDouble();
                ThinPartPolicy thin = (ThinPartPolicy)r.ReadInt32();
                int gx = r.ReadInt32(), gy = r.ReadInt32(), gz = r.ReadInt32();
                long surface = r.ReadInt64(), filled = r.ReadInt64(), sealed_ = r.ReadInt64(),
                    thick = r.ReadInt64(), repair = r.ReadInt64(), solid = r.ReadInt64();
                Bounds bounds = Box(r);
                MassingNote[] notes = new MassingNote[r.ReadInt32()];
                for (int i = 0; i < notes.Length; i++)
                {
                    string code = r.ReadString(); MassingNoteKind kind = (MassingNoteKind)r.ReadInt32();
                    string title = r.ReadString(), detail = r.ReadString();
                    long[] ids = new long[r.ReadInt32()];
                    for (int j = 0; j < ids.Length; j++) ids[j] = r.ReadInt64();
                    notes[i] = new MassingNote(code, kind, title, detail, ids);
                }
                MassingStage[] stages = new MassingStage[r.ReadInt32()];
                for (int i = 0; i < stages.Length; i++) stages[i] = new MassingStage(r.ReadString(), r.ReadDouble());
                long peak = r.ReadInt64();
                Bounds[] regions = new Bounds[r.ReadInt32()];
                for (int i = 0; i < regions.Length; i++) regions[i] = Box(r);
                // Factor is read as an Int32 after the three preview meshes.
                MassingPreview preview = new MassingPreview(Mesh(r), Mesh(r), Mesh(r), r.ReadInt32());
                return new MassingResult(tiles, pitch, seal, thin, gx, gy, gz, surface, filled, sealed_,
                    thick, repair, solid, bounds, notes, stages, peak, regions, preview);
            }
        }

        // ----- status -----

        public static byte[] Status(LicenseStatus s)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    // Status has no magic or version header; the state's int value is the first
                    // field.
                    w.Write((int)s.State);
                    w.Write(s.Title);
                    w.Write(s.Detail);
                    // BinaryWriter.Write(string) rejects null, so a missing licensee or plan is
                    // sent as an empty string. ReadStatus maps empty back to null, so an actual
                    // empty string also comes back as null.
                    w.Write(s.Licensee ?? "");
                    w.Write(s.Plan ?? "");
                    // Zero ticks stands for "no expiry". ReadStatus rebuilds any other value as a
                    // UTC DateTime. A date at tick zero would also read back as null.
                    w.Write(s.Expires.HasValue ? s.Expires.Value.Ticks : 0L);
                    w.Write(s.FromServer);
                }
                return ms.ToArray();
            }
        }

        public static LicenseStatus ReadStatus(ReadOnlySpan<byte> bytes)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8))
            {
                LicenseState state = (LicenseState)r.ReadInt32();
                string title = r.ReadString(), detail = r.ReadString();
                string licensee = r.ReadString(), plan = r.ReadString();
                long ticks = r.ReadInt64();
                bool fromServer = r.ReadBoolean();
                return new LicenseStatus(state, title, detail,
                    licensee.Length == 0 ? null : licensee,
                    plan.Length == 0 ? null : plan,
                    ticks == 0 ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc),
                    fromServer);
            }
        }

        // ----- error -----

        public static byte[] Error(string message, double suggested = 0)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
                {
                    w.Write(message);
                    w.Write(suggested);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// An error is just a string and a double, with no header. Suggested is zero when the
        /// caller supplies none.
        /// </summary>
        public static (string Message, double Suggested) ReadError(ReadOnlySpan<byte> bytes)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8))
                return (r.ReadString(), r.ReadDouble());
        }

        // ----- primitives -----

        static void Nullable(BinaryWriter w, double? v) { w.Write(v.HasValue); w.Write(v.GetValueOrDefault()); }
        /// <summary>
        /// The double is read even when the flag is false, so the reader consumes the same nine
        /// bytes the writer always emitted.
        /// </summary>
        static double? Nullable(BinaryReader r) { bool has = r.ReadBoolean(); double v = r.ReadDouble(); return has ? v : (double?)null; }

        /// <summary>
        /// Arrays go as an Int32 count followed by the raw element bytes in in-memory layout. For
        /// example, three floats take 4 + 12 = 16 bytes.
        /// </summary>
        static void Floats(BinaryWriter w, float[] a) { w.Write(a.Length); w.Write(MemoryMarshal.AsBytes(a.AsSpan())); }
        /// <summary>
        /// The reader allocates the array from the count, then fills its bytes straight from the
        /// stream.
        /// </summary>
        static float[] Floats(BinaryReader r) { float[] a = new float[r.ReadInt32()]; r.Read(MemoryMarshal.AsBytes(a.AsSpan())); return a; }
        static void Ints(BinaryWriter w, int[] a) { w.Write(a.Length); w.Write(MemoryMarshal.AsBytes(a.AsSpan())); }
        static int[] Ints(BinaryReader r) { int[] a = new int[r.ReadInt32()]; r.Read(MemoryMarshal.AsBytes(a.AsSpan())); return a; }
        /// <summary>
        /// A mesh is its vertex floats followed by its index ints, both as length-prefixed arrays.
        /// </summary>
        static void Mesh(BinaryWriter w, MassingMesh m) { Floats(w, m.Vertices); Ints(w, m.Indices); }
        static MassingMesh Mesh(BinaryReader r) { return new MassingMesh(Floats(r), Ints(r)); }
        /// <summary>
        /// A box is six doubles, the three minimums and then the three maximums: 48 bytes in all.
        /// </summary>
        static void Box(BinaryWriter w, Bounds b) { w.Write(b.MinX); w.Write(b.MinY); w.Write(b.MinZ); w.Write(b.MaxX); w.Write(b.MaxY); w.Write(b.MaxZ); }
        static Bounds Box(BinaryReader r) { return new Bounds(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble()); }
        /// <summary>
        /// A check is five Int32 counts, the finite-coordinates flag, the volume as a double, the
        /// inverted-shell count and then a box. The Check reader below follows that order.
        /// </summary>
        static void Check(BinaryWriter w, MeshCheck c)
        {
            w.Write(c.Triangles); w.Write(c.Vertices); w.Write(c.Shells); w.Write(c.OpenOrNonManifoldEdges);
            w.Write(c.DegenerateTriangles); w.Write(c.FiniteCoordinates); w.Write(c.VolumeMm3); w.Write(c.InvertedShells); Box(w, c.Bounds);
        }
        static MeshCheck Check(BinaryReader r)
        {
            return new MeshCheck(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                r.ReadInt32(), r.ReadBoolean(), r.ReadDouble(), r.ReadInt32(), Box(r));
        }
    }
}
