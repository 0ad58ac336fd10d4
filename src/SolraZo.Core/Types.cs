using System.Collections.Generic;

namespace SolraZo.Core;

/// <summary>One extracted triangle mesh: world-space vertices (x,y,z triples, model millimetres)
/// plus identity for the model cross-reference.
/// SiteDetail marks site-detail geometry; Role and KeepUnderside qualify how the mesh is used.
/// RailPath (world-space polyline) is an optional rail profile; null = no rail path.</summary>
public sealed record SourceMesh(string Key, long ElementId, string Category, string Name,
    float[] Xyz, bool SiteDetail = false, MeshRole Role = MeshRole.Other,
    bool KeepUnderside = false, float[]? RailPath = null)
{
    /// <summary>
    /// Each triangle takes nine floats, three vertices of x,y,z. Integer division ignores any
    /// trailing floats that don't make a whole triangle, so 30 floats count as 3 triangles and an
    /// empty array as 0.
    /// </summary>
    public int TriangleCount => Xyz.Length / 9;
}

/// <summary>One category-level omission or collapse the runner hit while extracting.</summary>
public sealed record SourceProblem(string Key, long ElementId, string Category, string Name,
    string Problem, bool Omitted);

/// <summary>Everything the deterministic core needs, in one immutable record.</summary>
public sealed record MassingInput(IReadOnlyList<SourceMesh> Meshes,
    IReadOnlyList<SourceProblem> Problems, Point3 OriginMm, int SourceElements,
    Bounds? ClipMm = null, IReadOnlyList<OpeningChoice>? Openings = null, bool SectionView = false);
