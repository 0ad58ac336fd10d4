/*
 * Saves and loads a MassingInput as a binary capture file with fields in a fixed order: magic
 * number, version, origin, source element count, the meshes, the problems as a JSON string, and an
 * optional clip bound. Save always writes version 3. Load accepts versions 1 to 3, reads fields in
 * the same order Save writes them, and fills defaults for fields older versions lack. Any change
 * to the layout has to be mirrored in both methods.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SolraZo.Core;

/// <summary>The captured input of a print: the sampled meshes, not the whole model.</summary>
public static class MassingInputFile
{
    /// <summary>
    /// Written first and checked first on load; a file that does not start with it is rejected.
    /// </summary>
    const int Magic = 0x504D414D;

    public static void Save(string path, MassingInput input)
    {
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        writer.Write(Magic);
        writer.Write(3); // v3: adds the extraction bound
        writer.Write(input.OriginMm.X); writer.Write(input.OriginMm.Y); writer.Write(input.OriginMm.Z);
        writer.Write(input.SourceElements);
        writer.Write(input.Meshes.Count);
        foreach (var m in input.Meshes)
        {
            writer.Write(m.Key); writer.Write(m.ElementId); writer.Write(m.Category); writer.Write(m.Name);
            // This is the count of floats, not of vertices, so Load can size the array before
            // reading it.
            writer.Write(m.Xyz.Length);
            foreach (float v in m.Xyz) writer.Write(v);
            writer.Write(m.SiteDetail);
            writer.Write((int)m.Role);
        }
        writer.Write(JsonSerializer.Serialize(input.Problems));
        var clip = input.ClipMm;
        // The six bound values are written even when there is no clip, as zeros. Load reads them
        // only after a true flag, and nothing follows them.
        writer.Write(clip is not null);
        foreach (double v in new[] { clip?.MinX ?? 0, clip?.MinY ?? 0, clip?.MinZ ?? 0, clip?.MaxX ?? 0, clip?.MaxY ?? 0, clip?.MaxZ ?? 0 })
            writer.Write(v);
    }

    public static MassingInput Load(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        if (reader.ReadInt32() != Magic) throw new InvalidDataException("Not a SolraZo capture file.");
        int version = reader.ReadInt32();
        // Both a wrong magic number and an unknown version give the same error.
        if (version is not (1 or 2 or 3)) throw new InvalidDataException("Not a SolraZo capture file.");
        var origin = new Point3(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        int sourceElements = reader.ReadInt32();
        int meshCount = reader.ReadInt32();
        var meshes = new List<SourceMesh>(meshCount);
        for (int i = 0; i < meshCount; i++)
        {
            string key = reader.ReadString();
            long elementId = reader.ReadInt64();
            string category = reader.ReadString();
            string name = reader.ReadString();
            var xyz = new float[reader.ReadInt32()];
            for (int j = 0; j < xyz.Length; j++) xyz[j] = reader.ReadSingle();
            // v1 captures predate the role and site-detail flags: keep them importable.
            meshes.Add(version >= 2
                ? new SourceMesh(key, elementId, category, name, xyz, reader.ReadBoolean(), (MeshRole)reader.ReadInt32())
                : new SourceMesh(key, elementId, category, name, xyz, false, MeshRole.Other));
        }
        // A JSON null becomes an empty problem list.
        var problems = JsonSerializer.Deserialize<List<SourceProblem>>(reader.ReadString()) ?? new();
        Bounds? clip = null;
        // v1/v2 captures predate the extraction bound.
        if (version >= 3 && reader.ReadBoolean()) clip = new Bounds(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
        return new MassingInput(meshes, problems, origin, sourceElements, clip);
    }
}
