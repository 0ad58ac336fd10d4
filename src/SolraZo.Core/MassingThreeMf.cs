/*
 * Packs the tiles of a MassingResult into one 3MF zip package, in one of two forms. Write produces
 * a plated package: each mesh in its own part entry, a root model of component objects,
 * relationship files, and a settings file with plates and an assemble block. WritePlain puts every
 * mesh inline in one model with no plates. Both compute Layout once and reuse it for build
 * transforms, names and assembled positions. Both stream into a ZipArchive on a temporary file
 * beside the destination and move it over the target only after the archive is closed; any failure
 * deletes the temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace SolraZo.Core;

/// <summary>Print output as one 3MF, one object per tile. Every part is written centred on its
/// own bounds and placed on its own plate, resting on it. The assembled position of each part is
/// kept as well, so assembling the objects reproduces the original. The writer is Bambu-flavoured:
/// plates, the published metadata and per-object UUIDs are conventions Bambu Studio reads.
/// <see cref="WritePlain"/> writes a flat multi-object 3MF without them.</summary>
public static class MassingThreeMf
{
    /// <summary>
    /// Every model, resource, mesh and metadata element in the model files is written in this
    /// namespace.
    /// </summary>
    private const string Core = "http://schemas.microsoft.com/3dmanufacturing/core/2015/02";
    /// <summary>
    /// Supplies the p:UUID and p:path attributes; the plated model marks it as required through
    /// requiredextensions.
    /// </summary>
    private const string Production = "http://schemas.microsoft.com/3dmanufacturing/production/2015/06";
    /// <summary>
    /// Only declared as a prefix on the plated models; no element or attribute here is written in
    /// it.
    /// </summary>
    private const string Bambu = "http://schemas.bambulab.com/package/2021";
    /// <summary>
    /// Used as the relationship type both in the root rels and in the per-part rels of the plated
    /// package.
    /// </summary>
    private const string ModelRel = "http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel";

    // Model metadata keys that mark the file as a published model.
    private const string PublishedTag = "orca_published";
    private const string PublishedKeys = "orca_published_keys";
    private const string PublishedMaterials = "orca_published_material_keys";
    /// <summary>
    /// Written with a single config line and a trailing newline; the other published keys are
    /// written as empty JSON arrays.
    /// </summary>
    private const string PublishedConfig = "orca_published_config";
    private const double PlateGap = 0.2;

    /// <summary>A part's own name, falling back to its number so metadata never carries an empty one.</summary>
    public static string PartName(MassingTile t) => t.Name.Length > 0 ? t.Name : $"Part {t.Number}";

    /// <summary>Where one part goes: its plate, its position on that plate, and its position in
    /// the assembled model.</summary>
    public sealed record Placement(
        int Plate,
        string Name,
        double X,
        double Y,
        double Z,
        double AssembledX,
        double AssembledY,
        double AssembledZ);

    /// <summary>Where each part sits, in stacking order. Each part gets its own plate, centred on
    /// it; the part is centred on its bounds, so it is lifted by half its height to rest on the
    /// plate. The assembled position is the part's centre relative to the print bounds.</summary>
    public static IReadOnlyList<Placement> Layout(MassingResult result, PrintProfile profile)
    {
        // Placements come out in the same order as result.Tiles, so index i of the layout always
        // describes tile i.
        var n = result.Tiles.Count;
        // For example, 5 tiles give ceil(sqrt 5) = 3 columns, so plates fill two rows.
        var cols = Columns(n);
        var o = result.PrintBoundsMm;
        var placements = new List<Placement>(n);
        for (var i = 0; i < n; i++)
        {
            var t = result.Tiles[i];
            var b = t.Check.Bounds;
            // Plates are spaced 1.2 bed widths apart, and each part sits at its plate's centre.
            // With 3 columns, i = 4 is column 1, row 1: for a 256 mm bed, X = 1 * 256 * 1.2 + 128
            // = 435.2 and Y = -1 * 256 * 1.2 + 128 = -179.2.
            var plateX = (i % cols * profile.BedX * 1.2) + (profile.BedX / 2);
            var plateY = (-(i / cols) * profile.BedY * 1.2) + (profile.BedY / 2);
            var centreX = (b.MinX + b.MaxX) / 2;
            var centreY = (b.MinY + b.MaxY) / 2;
            // The mesh writers subtract this same centre from every vertex, so each object is
            // stored centred on its own origin.
            var centreZ = (b.MinZ + b.MaxZ) / 2;
            // Offsets are taken from the print bounds' minimum corner. A part centred at X 50 in
            // bounds starting at X 10 is assembled at 40.
            var assembledX = centreX - o.MinX;
            var assembledY = centreY - o.MinY;
            var assembledZ = centreZ - o.MinZ;
            // Plate Z is half the bounds' Z value. Once vertices are shifted by the centre, the
            // lowest one sits at -(MaxZ - MinZ) / 2, so this lift puts it on the plate when Z is
            // that extent.
            placements.Add(new Placement(i + 1, PartName(t), plateX, plateY, b.Z / 2, assembledX, assembledY, assembledZ));
        }
        return placements;
    }

    /// <summary>Plates are laid out in a roughly square block, running across +X and then down -Y.</summary>
    public static int Columns(int count) =>
        Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)));

    /// <summary>Writes every part, its plate and its assembled position into the one 3MF,
    /// through a temporary file. Cancelling deletes the partial file.</summary>
    public static MassingExportSummary Write(string destination, MassingResult result, string project, PrintProfile profile,
        Action<string>? progress = null, CancellationToken cancel = default)
    {
        // Both checks run before any file is touched, so a refused export leaves the destination
        // and its folder unchanged.
        if (!result.Exportable) throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");
        var tiles = result.Tiles;
        if (tiles.Count == 0) throw new InvalidOperationException("No parts to write.");

        // Resolving the destination first gives a directory for the temporary file. That file then
        // sits beside the target, and the final move stays within one folder.
        var target = Path.GetFullPath(destination);
        // The GUID keeps concurrent exports apart; CreateNew below throws rather than reuse an
        // existing file of the same name.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        var layout = Layout(result, profile);
        // The triangle total is a long so many large tiles can be summed; shells are summed from
        // each tile's check.
        var tris = 0L;
        var shells = 0;
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // Types are declared by extension, so every .rels and .model entry is covered
                // without a per-part override.
                Text(zip, "[Content_Types].xml",
                    """
                    <?xml version="1.0" encoding="UTF-8"?>
                    <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
                     <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
                     <Default Extension="model" ContentType="application/vnd.ms-package.3dmanufacturing-3dmodel+xml"/>
                     <Default Extension="png" ContentType="image/png"/>
                    </Types>

                    """);
                // The package root points only at the main model; the part files are reached
                // through that model's own rels.
                Text(zip, "_rels/.rels",
                    $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                     <Relationship Target="/3D/3dmodel.model" Id="rel-1" Type="{ModelRel}"/>
                    </Relationships>

                    """);
                // The paths are kept so the root model's components and the part rels name exactly
                // the same entries.
                var paths = new string[tiles.Count];
                for (var i = 0; i < tiles.Count; i++)
                {
                    // Checked once per tile, before its entry is created, so a cancel never starts
                    // another part.
                    cancel.ThrowIfCancellationRequested();
                    var t = tiles[i];
                    // Tile Number 7 at index 0 gives /3D/Objects/part-07_1.model. The index suffix
                    // keeps names distinct even if two tiles share a number.
                    paths[i] = $"/3D/Objects/part-{t.Number:D2}_{i + 1}.model";
                    progress?.Invoke("Writing " + PartName(t));
                    var g = t.Check.Bounds;
                    // Zip entry names carry no leading slash, while 3MF references keep it. The
                    // entry stream is disposed at the end of each iteration, before the next entry
                    // is created.
                    using var part = zip.CreateEntry(paths[i].TrimStart('/'), CompressionLevel.Fastest).Open();
                    // The mesh object takes the odd id 2i+1; its wrapping object in the root model
                    // takes 2i+2.
                    WriteMesh(part, t.Mesh, 2 * i + 1, Uuid(2 * i + 1, 1), (g.MinX + g.MaxX) / 2, (g.MinY + g.MaxY) / 2,
                        (g.MinZ + g.MaxZ) / 2, cancel);
                    tris += t.Mesh.TriangleCount;
                    shells += t.Check.Shells;
                }

                // The root model is written after every part, once the paths array is complete.
                using (var model = zip.CreateEntry("3D/3dmodel.model", CompressionLevel.Fastest).Open())
                using (var x = Xml(model))
                {
                    x.WriteStartElement("model", Core);
                    x.WriteAttributeString("unit", "millimeter");
                    x.WriteAttributeString("xml", "lang", null, "en-US");
                    x.WriteAttributeString("xmlns", "BambuStudio", null, Bambu);
                    x.WriteAttributeString("xmlns", "p", null, Production);
                    // A reader that does not support the production extension must reject the file
                    // rather than ignore p:path.
                    x.WriteAttributeString("requiredextensions", "p");
                    Meta(x, PublishedTag, "1");
                    Meta(x, PublishedKeys, "[]");
                    Meta(x, PublishedMaterials, "[]");
                    Meta(x, PublishedConfig, "filament_colour = #FFFFFF\n");
                    // Uses the assembly's three-part version, or an empty string when the assembly
                    // carries none.
                    Meta(x,"SolraZo", BuildVersion());
                    Meta(x, "Title", project);
                    Meta(x, "Designer", "");
                    Meta(x, "Description", $"SolraZo print parts at 1:{profile.Scale.ToString("g", CultureInfo.InvariantCulture)}, one part per plate in stacking order. Millimetres.");
                    Meta(x, "CreationDate", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    x.WriteStartElement("resources", Core);
                    for (var i = 0; i < tiles.Count; i++)
                    {
                        // Each tile becomes a component object that pulls in its mesh from a part
                        // file with an identity transform. Tile index 2 gives object 6, which
                        // references object 5 in the third path.
                        x.WriteStartElement("object", Core);
                        x.WriteAttributeString("id", Int(2 * i + 2));
                        // Role 2 marks the component object's UUID. Its id matches the build item
                        // (role 5), while the component reference (role 3) uses the mesh id.
                        x.WriteAttributeString("p", "UUID", Production, Uuid(2 * i + 2, 2));
                        x.WriteAttributeString("type", "model");
                        x.WriteStartElement("components", Core);
                        x.WriteStartElement("component", Core);
                        x.WriteAttributeString("p", "path", Production, paths[i]);
                        x.WriteAttributeString("objectid", Int(2 * i + 1));
                        x.WriteAttributeString("p", "UUID", Production, Uuid(2 * i + 1, 3));
                        x.WriteAttributeString("transform", "1 0 0 0 1 0 0 0 1 0 0 0");
                        x.WriteEndElement();
                        x.WriteEndElement();
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                    x.WriteStartElement("build", Core);
                    // The build itself uses id 0, which no object takes, since object ids start at
                    // 1.
                    x.WriteAttributeString("p", "UUID", Production, Uuid(0, 4));
                    for (var i = 0; i < layout.Count; i++)
                    {
                        var pl = layout[i];
                        x.WriteStartElement("item", Core);
                        x.WriteAttributeString("objectid", Int(2 * i + 2));
                        x.WriteAttributeString("p", "UUID", Production, Uuid(2 * i + 2, 5));
                        // 3MF transforms are twelve values: the 3x3 rotation, then the
                        // translation. This one moves the centred object to its plate position.
                        x.WriteAttributeString("transform",
                            $"1 0 0 0 1 0 0 0 1 {F(pl.X)} {F(pl.Y)} {F(pl.Z)}");
                        x.WriteAttributeString("printable", "1");
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                    x.WriteEndElement();
                }

                // Every part file gets a relationship from the root model, numbered rel-1 onward
                // in tile order. The paths are escaped because they go into attribute values
                // written by hand.
                Text(zip, "3D/_rels/3dmodel.model.rels",
                    """
                    <?xml version="1.0" encoding="UTF-8"?>
                    <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">

                    """ +
                    string.Concat(paths.Select((p, i) => $" <Relationship Target=\"{Escape(p)}\" Id=\"rel-{i + 1}\" Type=\"{ModelRel}\"/>\n")) +
                    "</Relationships>\n");

                // This settings file holds per-object names, plates and assembled positions; the
                // object and part ids here must match the model ids 2i+2 and 2i+1.
                using (var config = zip.CreateEntry("Metadata/model_settings.config", CompressionLevel.Fastest).Open())
                using (var x = Xml(config))
                {
                    x.WriteStartElement("config");
                    for (var i = 0; i < layout.Count; i++)
                    {
                        x.WriteStartElement("object");
                        x.WriteAttributeString("id", Int(2 * i + 2));
                        Key(x, "name", layout[i].Name);
                        Key(x, "extruder", "1");
                        x.WriteStartElement("part");
                        x.WriteAttributeString("id", Int(2 * i + 1));
                        x.WriteAttributeString("subtype", "normal_part");
                        Key(x, "name", layout[i].Name);
                        // Unlike the model's twelve-value form, this matrix is a full
                        // sixteen-value identity.
                        Key(x, "matrix", "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1");
                        x.WriteEndElement();
                        x.WriteEndElement();
                    }
                    // One plate per tile, with plater_id i + 1 matching Placement.Plate, each
                    // holding only that tile's object.
                    for (var i = 0; i < layout.Count; i++)
                    {
                        x.WriteStartElement("plate");
                        Key(x, "plater_id", Int(i + 1));
                        Key(x, "plater_name", layout[i].Name);
                        Key(x, "locked", "false");
                        x.WriteStartElement("model_instance");
                        Key(x, "object_id", Int(2 * i + 2));
                        Key(x, "instance_id", "0");
                        // Each instance gets its own value, 1000 + i, so tile 0 is 1000 and tile 3
                        // is 1003.
                        Key(x, "identify_id", Int(1000 + i));
                        x.WriteEndElement();
                        x.WriteEndElement();
                    }
                    // The assemble block carries the assembled offsets from Layout, so assembling
                    // the objects restores their original relative positions.
                    x.WriteStartElement("assemble");
                    for (var i = 0; i < layout.Count; i++)
                    {
                        var pl = layout[i];
                        x.WriteStartElement("assemble_item");
                        x.WriteAttributeString("object_id", Int(2 * i + 2));
                        x.WriteAttributeString("instance_id", "0");
                        x.WriteAttributeString("transform", $"1 0 0 0 1 0 0 0 1 {F(pl.AssembledX)} {F(pl.AssembledY)} {F(pl.AssembledZ)}");
                        x.WriteAttributeString("offset", "0 0 0");
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                    x.WriteEndElement();
                }
            }
            // The check comes after the archive is closed but before the move, so a late cancel
            // still leaves any existing target untouched.
            cancel.ThrowIfCancellationRequested();
            // Overwrite is on, so an existing destination is replaced in one move.
            File.Move(temp, target, true);
        }
        finally
        {
            // This runs on success and on failure. After a successful move the temporary path no
            // longer exists, so only a failed or cancelled write deletes anything.
            if (File.Exists(temp)) File.Delete(temp);
        }

        var o = result.PrintBoundsMm;
        // The summary reports the summed triangles and shells, with zero for the other counts, and
        // bounds from the origin to the print bounds' X, Y and Z values.
        var summaryCheck = new MeshCheck((int)tris, 0, shells, 0, 0, true, 0, 0, new Bounds(0, 0, 0, o.X, o.Y, o.Z));
        return new MassingExportSummary(target, result.Tiles.Count, tris, shells, summaryCheck.Bounds, summaryCheck);
    }

    /// <summary>A flat, valid 3MF: every part as its own object at its plate position, with no
    /// plates and no assemble block. Same one-file write through a temporary file as
    /// <see cref="Write"/>.</summary>
    public static MassingExportSummary WritePlain(string destination, MassingResult result, string project, PrintProfile profile,
        Action<string>? progress = null, CancellationToken cancel = default)
    {
        if (!result.Exportable) throw new InvalidOperationException("This print model has blocking problems and cannot be exported.");
        var tiles = result.Tiles;
        if (tiles.Count == 0) throw new InvalidOperationException("No parts to write.");

        var target = Path.GetFullPath(destination);
        var temp = Path.Combine(Path.GetDirectoryName(target)!, ".solrazo-" + Guid.NewGuid().ToString("N") + ".tmp");
        var layout = Layout(result, profile);
        var tris = 0L;
        var shells = 0;
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // No image type is declared, since this package holds only relationships and one
                // model.
                Text(zip, "[Content_Types].xml",
                    """
                    <?xml version="1.0" encoding="UTF-8"?>
                    <Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">
                     <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>
                     <Default Extension="model" ContentType="application/vnd.ms-package.3dmanufacturing-3dmodel+xml"/>
                    </Types>

                    """);
                Text(zip, "_rels/.rels",
                    $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">
                     <Relationship Target="/3D/3dmodel.model" Id="rel-1" Type="{ModelRel}"/>
                    </Relationships>

                    """);
                // A single model entry holds every mesh inline, so no part relationships are
                // needed.
                using (var model = zip.CreateEntry("3D/3dmodel.model", CompressionLevel.Fastest).Open())
                using (var x = Xml(model))
                {
                    x.WriteStartElement("model", Core);
                    x.WriteAttributeString("unit", "millimeter");
                    x.WriteAttributeString("xml", "lang", null, "en-US");
                    Meta(x, "Title", project);
                    Meta(x, "Application", "SolraZo " + BuildVersion());
                    Meta(x, "Description", $"SolraZo print parts at 1:{profile.Scale.ToString("g", CultureInfo.InvariantCulture)}, in stacking order. Millimetres.");
                    Meta(x, "CreationDate", DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    x.WriteStartElement("resources", Core);
                    // Ids here are simply i + 1, with no UUIDs or production attributes.
                    for (var i = 0; i < tiles.Count; i++)
                    {
                        // Checked per tile, as in Write; MeshBody also checks inside long meshes.
                        cancel.ThrowIfCancellationRequested();
                        var t = tiles[i];
                        progress?.Invoke("Writing " + PartName(t));
                        var g = t.Check.Bounds;
                        x.WriteStartElement("object", Core);
                        x.WriteAttributeString("id", Int(i + 1));
                        x.WriteAttributeString("name", layout[i].Name);
                        x.WriteAttributeString("type", "model");
                        // The same bounds-centre shift as in Write, so the build transforms below
                        // place each object identically.
                        MeshBody(x, t.Mesh, (g.MinX + g.MaxX) / 2, (g.MinY + g.MaxY) / 2, (g.MinZ + g.MaxZ) / 2, cancel);
                        x.WriteEndElement();
                        tris += t.Mesh.TriangleCount;
                        shells += t.Check.Shells;
                    }
                    x.WriteEndElement();
                    x.WriteStartElement("build", Core);
                    // Build items reuse the plate positions from Layout, even though this package
                    // defines no plates.
                    for (var i = 0; i < layout.Count; i++)
                    {
                        var pl = layout[i];
                        x.WriteStartElement("item", Core);
                        x.WriteAttributeString("objectid", Int(i + 1));
                        x.WriteAttributeString("transform",
                            $"1 0 0 0 1 0 0 0 1 {F(pl.X)} {F(pl.Y)} {F(pl.Z)}");
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                    x.WriteEndElement();
                }
            }
            cancel.ThrowIfCancellationRequested();
            File.Move(temp, target, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }

        var o = result.PrintBoundsMm;
        var summaryCheck = new MeshCheck((int)tris, 0, shells, 0, 0, true, 0, 0, new Bounds(0, 0, 0, o.X, o.Y, o.Z));
        return new MassingExportSummary(target, result.Tiles.Count, tris, shells, summaryCheck.Bounds, summaryCheck);
    }

    /// <summary>
    /// Writes a complete standalone model document into one part entry, declaring the same
    /// namespaces and required extension as the root model.
    /// </summary>
    private static void WriteMesh(Stream stream, MassingMesh mesh, int id, string uuid, double cx, double cy, double cz, CancellationToken cancel)
    {
        // CloseOutput is off, so disposing this writer leaves closing the entry stream to the
        // caller.
        using var x = Xml(stream);
        x.WriteStartElement("model", Core);
        x.WriteAttributeString("unit", "millimeter");
        x.WriteAttributeString("xml", "lang", null, "en-US");
        x.WriteAttributeString("xmlns", "BambuStudio", null, Bambu);
        x.WriteAttributeString("xmlns", "p", null, Production);
        x.WriteAttributeString("requiredextensions", "p");
        x.WriteStartElement("resources", Core);
        x.WriteStartElement("object", Core);
        x.WriteAttributeString("id", Int(id));
        x.WriteAttributeString("p", "UUID", Production, uuid);
        x.WriteAttributeString("type", "model");
        MeshBody(x, mesh, cx, cy, cz, cancel);
        x.WriteEndElement();
        x.WriteEndElement();
        x.WriteEndElement();
    }

    private static void MeshBody(XmlWriter x, MassingMesh mesh, double cx, double cy, double cz, CancellationToken cancel)
    {
        x.WriteStartElement("mesh", Core);
        x.WriteStartElement("vertices", Core);
        var v = mesh.Vertices;
        // Vertices are a flat array of x, y, z triples; the vertex order sets the 0-based indices
        // the triangles refer to.
        for (var a = 0; a < v.Length; a += 3)
        {
            // The mask passes when a is a multiple of 262144. Since a steps by 3, that happens at
            // the first vertex and then once every 262144 vertices.
            if ((a & 0x3FFFF) == 0) cancel.ThrowIfCancellationRequested();
            x.WriteStartElement("vertex", Core);
            // The subtraction is done in double and then narrowed, so a vertex at 120.5 with
            // centre 100 is written as 20.5.
            x.WriteAttributeString("x", F((float)(v[a] - cx)));
            x.WriteAttributeString("y", F((float)(v[a + 1] - cy)));
            x.WriteAttributeString("z", F((float)(v[a + 2] - cz)));
            x.WriteEndElement();
        }
        x.WriteEndElement();
        x.WriteStartElement("triangles", Core);
        var t = mesh.Indices;
        // The a + 2 bound stops before any trailing incomplete triple, so the last read never goes
        // past the array.
        for (var a = 0; a + 2 < t.Length; a += 3)
        {
            if ((a & 0x3FFFF) == 0) cancel.ThrowIfCancellationRequested();
            x.WriteStartElement("triangle", Core);
            x.WriteAttributeString("v1", Int(t[a]));
            x.WriteAttributeString("v2", Int(t[a + 1]));
            x.WriteAttributeString("v3", Int(t[a + 2]));
            x.WriteEndElement();
        }
        x.WriteEndElement();
        x.WriteEndElement();
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark, indented by one space, for every model and config
    /// entry.
    /// </summary>
    private static XmlWriter Xml(Stream s) => XmlWriter.Create(s, new XmlWriterSettings
    {
        Encoding = new UTF8Encoding(false),
        Indent = true,
        IndentChars = " ",
        CloseOutput = false
    });

    /// <summary>
    /// Core-namespace metadata with the value as element text, which the writer escapes.
    /// </summary>
    private static void Meta(XmlWriter x, string name, string value)
    {
        x.WriteStartElement("metadata", Core);
        x.WriteAttributeString("name", name);
        x.WriteString(value);
        x.WriteEndElement();
    }

    /// <summary>
    /// Settings-file metadata has no namespace and carries both key and value as attributes.
    /// </summary>
    private static void Key(XmlWriter x, string key, string value)
    {
        x.WriteStartElement("metadata");
        x.WriteAttributeString("key", key);
        x.WriteAttributeString("value", value);
        x.WriteEndElement();
    }

    /// <summary>
    /// Writes a prebuilt text verbatim; disposing the StreamWriter closes the entry before the next
    /// one is created.
    /// </summary>
    private static void Text(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        w.Write(text);
    }

    /// <summary>
    /// Deterministic: Uuid(5, 3) starts 00000005-0003-4000-8000-, followed by the fixed tail. The
    /// same tile index and role always give the same UUID.
    /// </summary>
    private static string Uuid(int id, int role) => $"{id:x8}-{role:x4}-4000-8000-5052494e5442";

    private static string Int(int i) => i.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to six decimals in invariant culture: 435.2 gives "435.2", and one third gives
    /// "0.333333".
    /// </summary>
    private static string F(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// The round-trip format writes enough digits for the vertex coordinate to read back as the
    /// same float.
    /// </summary>
    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped again.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");

    /// <summary>
    /// ToString(3) gives major.minor.build.
    /// </summary>
    private static string BuildVersion() => typeof(MassingThreeMf).Assembly.GetName().Version?.ToString(3) ?? "";
}
