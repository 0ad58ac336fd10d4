/*
 * Turns engine requests, results, licence status and error replies into byte arrays and back, for
 * the pipe between the C# side and the engine. Each writer streams fields through a UTF-8
 * BinaryWriter into a MemoryStream, and its reader pulls the same fields back in the same order,
 * so the two halves of each pair must change together. Requests and results open with a magic
 * number and Version, while status and error messages carry no header, so whoever reads them must
 * already know which kind arrived. The private helpers encode the shared shapes (optional doubles,
 * float and int arrays, meshes, boxes, mesh checks) as writer/reader overload pairs that mirror
 * each other.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolraZo.Core;

/// <summary>The C# half of the engine's wire format. Changing anything here means changing
/// the engine too, and the version check will refuse a mismatched pair, which is the right answer:
/// a silently misread mesh is a wrong print.</summary>
public static class MassingWire
{
    /// <summary>
    /// Both ends check magic and version first. Any change to field order or types must bump
    /// Version here and in the engine together.
    /// </summary>
    const int RequestMagic = 0x51504D4D;
    /// <summary>
    /// A separate magic for results means a result handed to ReadRequest, or a request handed to
    /// ReadResult, fails the header check instead of being misread.
    /// </summary>
    const int ResultMagic = 0x52504D4D;
    /// <summary>
    /// One number covers both the request layout and the result layout, so a change to either one
    /// bumps it for both.
    /// </summary>
    const int Version = 15;

    /// <summary>What Revit hands the engine.</summary>
    public static byte[] Request(MassingInput input, PrintProfile profile, MassingOptions options, long maxDetail)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream alive when the writer is disposed at the end of this
        // block, so ToArray below still has the bytes to read.
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(RequestMagic);
            w.Write(Version);

            // Six doubles and then the printer string, in the same order as the PrintProfile
            // constructor arguments used by ReadRequest.
            w.Write(profile.Scale);
            w.Write(profile.BedX);
            w.Write(profile.BedY);
            w.Write(profile.BedZ);
            w.Write(profile.MinWall);
            w.Write(profile.Nozzle);
            // The printer name keys the plate rules. Not a number, so the measurements cannot
            // carry it.
            w.Write(profile.Printer);

            // Each optional value always takes a flag plus a double, so a null PitchMm goes out as
            // false, 0.0 and the layout keeps the same length.
            Nullable(w, options.PitchMm);
            Nullable(w, options.SealGapsMm);
            // Enums travel as their int value, so renumbering ThinPartPolicy or RailingStyle
            // changes what the other end decodes even though Version stays the same.
            w.Write((int)options.ThinParts);
            w.Write(options.SplitToFit);
            w.Write(options.FlatBase);
            w.Write(options.SiteReliefMm);
            w.Write(options.SmartSplit);
            w.Write(options.AlignToBuilding);
            w.Write(options.PlanModel);
            w.Write(options.PlanCutMm);
            w.Write(options.FurnitureKit);
            w.Write(options.KitGenericModels);
            w.Write(options.KitStandIns);
            w.Write(options.KitMergeSmall);
            w.Write(options.PrintableOverhangs);
            w.Write(options.OverhangBridgeMm);
            w.Write(options.RemoveInteriorStairs);
            w.Write((int)options.Railings);
            w.Write(maxDetail);

            w.Write(input.OriginMm.X);
            w.Write(input.OriginMm.Y);
            w.Write(input.OriginMm.Z);
            w.Write(input.SourceElements);
            // The clip always writes a box, all zeros when there is none, so the reader reads the
            // six doubles every time and uses the flag to decide whether to keep them.
            w.Write(input.ClipMm is not null);
            Box(w, input.ClipMm ?? new Bounds(0, 0, 0, 0, 0, 0));
            w.Write(input.SectionView);

            // Collections are written as an int32 count followed by the items, and each mesh's Xyz
            // goes out as a length-prefixed block of raw floats.
            w.Write(input.Meshes.Count);
            foreach (var m in input.Meshes)
            {
                w.Write(m.Key);
                w.Write(m.ElementId);
                w.Write(m.Category);
                w.Write(m.Name);
                Floats(w, m.Xyz);
                w.Write(m.SiteDetail);
                w.Write((int)m.Role);
                w.Write(m.KeepUnderside);
                // Unlike the clip, a missing rail path writes nothing after its flag, so the
                // reader has to test the flag before it reads any floats.
                w.Write(m.RailPath is not null);
                if (m.RailPath is not null) Floats(w, m.RailPath);
            }

            w.Write(input.Problems.Count);
            foreach (var p in input.Problems)
            {
                w.Write(p.Key);
                w.Write(p.ElementId);
                w.Write(p.Category);
                w.Write(p.Name);
                w.Write(p.Problem);
                w.Write(p.Omitted);
            }

            // A null Openings list is sent as a count of zero, so ReadRequest gives back an empty
            // array rather than null.
            var openings = input.Openings ?? Array.Empty<OpeningChoice>();
            w.Write(openings.Count);
            foreach (var o in openings) { w.Write(o.X); w.Write(o.Y); w.Write(o.Z); w.Write(o.Open); }
        }
        return ms.ToArray();
    }

    /// <summary>For the test worker, which reconstructs exactly what the producer sent.</summary>
    public static (MassingInput input, PrintProfile profile, MassingOptions options, long maxDetail)
        ReadRequest(ReadOnlySpan<byte> bytes)
    {
        // The span is copied into an array because MemoryStream needs one, and the reader uses the
        // same UTF-8 encoding the writer used for its length-prefixed strings.
        using var r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8);
        // The || operator short-circuits, so when the magic is wrong the version is never read,
        // and either mismatch throws before any field is parsed.
        if (r.ReadInt32() != RequestMagic || r.ReadInt32() != Version)
            throw new InvalidDataException("Engine request format mismatch.");

        var profile = new PrintProfile(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
            r.ReadDouble(), r.ReadDouble(), r.ReadString());
        // C# evaluates arguments from left to right, so these positional reads consume the stream
        // in wire order, and they line up only while the constructor's parameter order matches the
        // write order.
        var options = new MassingOptions(
            Nullable(r), Nullable(r), (ThinPartPolicy)r.ReadInt32(), r.ReadBoolean(), r.ReadBoolean(), r.ReadDouble(),
            r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadDouble(), r.ReadBoolean(),
            r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadDouble(), r.ReadBoolean(), (RailingStyle)r.ReadInt32());
        long maxDetail = r.ReadInt64();

        var origin = new Point3(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
        int sourceElements = r.ReadInt32();
        bool hasClip = r.ReadBoolean();
        var clip = Box(r);
        bool sectionView = r.ReadBoolean();

        var n = r.ReadInt32();
        var meshes = new SourceMesh[n];
        // Inside each constructor call the reads run in the order key, element id, category, name,
        // xyz, site detail, role, keep-underside, optional rail path, which is the order Request
        // wrote them.
        for (int i = 0; i < n; i++)
            meshes[i] = new SourceMesh(r.ReadString(), r.ReadInt64(), r.ReadString(), r.ReadString(),
                Floats(r), r.ReadBoolean(), (MeshRole)r.ReadInt32(), r.ReadBoolean(),
                r.ReadBoolean() ? Floats(r) : null);

        var problems = new SourceProblem[r.ReadInt32()];
        for (int i = 0; i < problems.Length; i++)
            problems[i] = new SourceProblem(r.ReadString(), r.ReadInt64(), r.ReadString(), r.ReadString(), r.ReadString(), r.ReadBoolean());

        var openings = new OpeningChoice[r.ReadInt32()];
        for (int i = 0; i < openings.Length; i++)
            openings[i] = new OpeningChoice(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadBoolean());

        // The clip read earlier is dropped here when the flag was false, which turns the zero
        // placeholder box back into null.
        return (new MassingInput(meshes, problems, origin, sourceElements, hasClip ? clip : null, openings, sectionView),
                profile, options, maxDetail);
    }

    /// <summary>What the test worker hands back.</summary>
    public static byte[] Result(MassingResult x)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(ResultMagic);
            w.Write(Version);
            w.Write(x.Tiles.Count);
            foreach (var t in x.Tiles)
            {
                w.Write(t.Number);
                w.Write(t.Column);
                w.Write(t.Row);
                w.Write(t.Layer);
                Mesh(w, t.Mesh);
                Check(w, t.Check);
                Box(w, t.BoundsMm);
                w.Write(t.Name);
            }

            // ReadResult reads these as two doubles, one int, three ints, six longs and a box, so
            // the properties must keep those widths.
            w.Write(x.PitchMm);
            w.Write(x.SealGapsMm);
            w.Write((int)x.ThinParts);
            w.Write(x.SpanX);
            w.Write(x.SpanY);
            w.Write(x.SpanZ);
            w.Write(x.SurfaceAmount);
            w.Write(x.FilledAmount);
            w.Write(x.SealedAmount);
            w.Write(x.ThickenedAmount);
            w.Write(x.RepairAmount);
            w.Write(x.SolidAmount);
            Box(w, x.PrintBoundsMm);

            w.Write(x.Notes.Count);
            foreach (var n in x.Notes)
            {
                w.Write(n.Code);
                w.Write((int)n.Kind);
                w.Write(n.Title);
                w.Write(n.Detail);
                // Each note's element ids get their own count prefix, and the reader takes every
                // id as an Int64.
                w.Write(n.ElementIds.Count);
                foreach (var id in n.ElementIds) w.Write(id);
            }

            w.Write(x.Stages.Count);
            foreach (var s in x.Stages) { w.Write(s.Step); w.Write(s.Seconds); }
            w.Write(x.PeakManagedBytes);
            w.Write(x.SealedRegionsMm.Count);
            foreach (var b in x.SealedRegionsMm) Box(w, b);

            // The preview meshes are interleaved with Factor and OverhangAmount, and ReadResult
            // must follow this exact sequence even though OverhangAmount is not part of the
            // preview.
            Mesh(w, x.Preview.Model);
            Mesh(w, x.Preview.Thickened);
            Mesh(w, x.Preview.Sealed);
            w.Write(x.Preview.Factor);
            Mesh(w, x.Preview.Overhang);
            w.Write(x.OverhangAmount);
            // ReadResult maps a furniture mesh with zero triangles back to null, so an empty mesh
            // and no furniture look the same after the round trip.
            Mesh(w, x.Preview.Furniture);

            w.Write(x.KitPieces.Count);
            foreach (var p in x.KitPieces)
            {
                w.Write(p.Number);
                w.Write(p.ElementId);
                w.Write(p.Name);
                w.Write(p.Floor);
                w.Write(p.Plate);
                w.Write(p.Outline);
                w.Write(p.NumberInOutline);
                w.Write(p.NumberOnPiece);
                w.Write(p.TooSmall);
            }
        }
        return ms.ToArray();
    }

    public static MassingResult ReadResult(ReadOnlySpan<byte> bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8);
        if (r.ReadInt32() != ResultMagic || r.ReadInt32() != Version)
            throw new InvalidDataException("Engine result format mismatch.");

        var tiles = new MassingTile[r.ReadInt32()];
        for (int i = 0; i < tiles.Length; i++)
            tiles[i] = new MassingTile(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), Mesh(r), Check(r), Box(r), r.ReadString());

        double pitch = r.ReadDouble(), gap = r.ReadDouble();
        var policy = (ThinPartPolicy)r.ReadInt32();
        int sx = r.ReadInt32(), sy = r.ReadInt32(), sz = r.ReadInt32();
        // Six Int64 counters in wire order; the trailing underscore is there because sealed is a
        // C# keyword.
        long surface = r.ReadInt64(), filled = r.ReadInt64(), sealed_ = r.ReadInt64(), thick = r.ReadInt64(), repair = r.ReadInt64(), solid = r.ReadInt64();
        var print = Box(r);

        var notes = new MassingNote[r.ReadInt32()];
        for (int i = 0; i < notes.Length; i++)
        {
            string code = r.ReadString();
            var kind = (MassingNoteKind)r.ReadInt32();
            string title = r.ReadString(), detail = r.ReadString();
            var ids = new long[r.ReadInt32()];
            for (int j = 0; j < ids.Length; j++) ids[j] = r.ReadInt64();
            notes[i] = new MassingNote(code, kind, title, detail, ids);
        }

        var stages = new MassingStage[r.ReadInt32()];
        for (int i = 0; i < stages.Length; i++) stages[i] = new MassingStage(r.ReadInt32(), r.ReadDouble());
        long peak = r.ReadInt64();
        var regions = new Bounds[r.ReadInt32()];
        for (int i = 0; i < regions.Length; i++) regions[i] = Box(r);
        var modelMesh = Mesh(r);
        var thickenedMesh = Mesh(r);
        var sealedMesh = Mesh(r);
        int factor = r.ReadInt32();
        var overhangMesh = Mesh(r);
        long overhang = r.ReadInt64();
        var furnitureMesh = Mesh(r);
        // Only the furniture mesh is turned to null when it is empty; the other preview meshes are
        // kept even if they have no triangles.
        var preview = new MassingPreview(modelMesh, thickenedMesh, sealedMesh, factor, overhangMesh,
            furnitureMesh.TriangleCount > 0 ? furnitureMesh : null);

        var kit = new KitPiece[r.ReadInt32()];
        for (int i = 0; i < kit.Length; i++)
            kit[i] = new KitPiece(r.ReadInt32(), r.ReadInt64(), r.ReadString(), r.ReadString(),
                r.ReadInt32(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean(), r.ReadBoolean());

        // The constructor takes overhang last, while on the wire it sits among the preview meshes,
        // so the named locals are what keep the two orders straight.
        return new MassingResult(tiles, pitch, gap, policy, sx, sy, sz, surface, filled, sealed_,
            thick, repair, solid, print, notes, stages, peak, regions, preview, kit, overhang);
    }

    // Licensing crosses the pipe in the same language as everything else.

    public static byte[] Status(LicenseStatus s)
    {
        // There is no magic or version here, so a layout change goes undetected unless both ends
        // are updated together.
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write((int)s.State);
            w.Write(s.Title);
            w.Write(s.Detail);
            // A null becomes an empty string on the wire, and ReadStatus turns an empty string
            // back into null, so an empty Licensee or Plan also comes back as null.
            w.Write(s.Licensee ?? "");
            w.Write(s.Plan ?? "");
            // Dates go out as Ticks with 0 standing for null, and ReadStatus rebuilds them with
            // DateTimeKind.Utc whatever kind they had when sent.
            w.Write(s.Expires?.Ticks ?? 0);
            w.Write(s.FromServer);
            w.Write(s.FreeLeft);
            w.Write(s.FreeLimit);
            w.Write(s.FreeRenews?.Ticks ?? 0);
        }
        return ms.ToArray();
    }

    public static LicenseStatus ReadStatus(ReadOnlySpan<byte> bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8);
        int state = r.ReadInt32();
        string title = r.ReadString(), detail = r.ReadString();
        string licenseeText = r.ReadString(), planText = r.ReadString();
        // This is the reverse of the empty-string substitution in Status.
        string? licensee = licenseeText.Length == 0 ? null : licenseeText;
        string? plan = planText.Length == 0 ? null : planText;
        long expires = r.ReadInt64();
        bool online = r.ReadBoolean();
        int left = r.ReadInt32();
        int limit = r.ReadInt32();
        long renews = r.ReadInt64();

        return new LicenseStatus((LicenseState)state, title, detail, licensee, plan,
            expires == 0 ? null : new DateTime(expires, DateTimeKind.Utc),
            online, left, limit, renews == 0 ? null : new DateTime(renews, DateTimeKind.Utc));
    }

    /// <summary>A failure with a message, so the dialog says why rather than crashing.</summary>
    public static byte[] Error(string message, double suggested = 0)
    {
        // The message goes first and then the suggested value, which is 0 when the caller gives
        // none.
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(message);
            w.Write(suggested);
        }
        return ms.ToArray();
    }

    public static (string Message, double Suggested) ReadError(ReadOnlySpan<byte> bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes.ToArray()), Encoding.UTF8);
        // Tuple elements are evaluated from left to right, so the string is read before the
        // double, matching Error.
        return (r.ReadString(), r.ReadDouble());
    }

    static void Nullable(BinaryWriter w, double? v) { w.Write(v.HasValue); w.Write(v ?? 0); }
    /// <summary>
    /// The double is read even when the flag is false, so the stream stays aligned with the 9 bytes
    /// that the writer always emits.
    /// </summary>
    static double? Nullable(BinaryReader r) { bool has = r.ReadBoolean(); double v = r.ReadDouble(); return has ? v : null; }

    /// <summary>
    /// The count is in elements, not bytes, and the payload is the array's raw memory: float[3]
    /// writes a 4-byte count followed by 12 bytes.
    /// </summary>
    static void Floats(BinaryWriter w, float[] a) { w.Write(a.Length); w.Write(MemoryMarshal.AsBytes(a.AsSpan())); }
    /// <summary>
    /// ReadExactly throws if the stream ends before the whole payload has arrived, so a truncated
    /// message never produces a partly filled array.
    /// </summary>
    static float[] Floats(BinaryReader r) { var a = new float[r.ReadInt32()]; r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan())); return a; }
    static void Ints(BinaryWriter w, int[] a) { w.Write(a.Length); w.Write(MemoryMarshal.AsBytes(a.AsSpan())); }
    static int[] Ints(BinaryReader r) { var a = new int[r.ReadInt32()]; r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(a.AsSpan())); return a; }

    /// <summary>
    /// Vertices come first and then indices, each with its own count, so the two arrays can have
    /// different lengths.
    /// </summary>
    static void Mesh(BinaryWriter w, MassingMesh m) { Floats(w, m.Vertices); Ints(w, m.Indices); }
    static MassingMesh Mesh(BinaryReader r) => new(Floats(r), Ints(r));

    /// <summary>
    /// Minimum corner first and then maximum, six doubles in the same order as the Bounds
    /// constructor that reads them back.
    /// </summary>
    static void Box(BinaryWriter w, Bounds b) { w.Write(b.MinX); w.Write(b.MinY); w.Write(b.MinZ); w.Write(b.MaxX); w.Write(b.MaxY); w.Write(b.MaxZ); }
    static Bounds Box(BinaryReader r) => new(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

    static void Check(BinaryWriter w, MeshCheck c)
    {
        // The reader below expects five ints, a bool, a double, an int and then the box; any new
        // field has to be added on both sides in the same position.
        w.Write(c.Triangles); w.Write(c.Vertices); w.Write(c.Shells); w.Write(c.OpenOrNonManifoldEdges);
        w.Write(c.DegenerateTriangles); w.Write(c.FiniteCoordinates); w.Write(c.VolumeMm3);
        w.Write(c.InvertedShells);
        Box(w, c.Bounds);
    }
    static MeshCheck Check(BinaryReader r)
        => new(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), r.ReadDouble(), r.ReadInt32(), Box(r));
}
