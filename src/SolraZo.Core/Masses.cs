using System.Collections.Generic;

namespace SolraZo.Core;

/// <summary>
/// One extracted model element's triangulated geometry, x y z flat, in mm.
/// </summary>
public sealed record SourceMesh(
    string Key,                   // element key, carried to the receipt
    long ElementId,
    string Category,
    string Name,
    float[] Xyz,                  // 9 * the triangle count, mm
    bool SiteDetail = false)
{
    /// <summary>
    /// Each triangle is three vertices of x y z, so 9 floats; 27 floats give 3 triangles. Integer
    /// division drops any trailing floats short of a full triangle.
    /// </summary>
    public int TriangleCount => Xyz.Length / 9;
}

/// <summary>
/// An element that was not exported, named per element and never folded into
/// a count.
/// </summary>
public sealed record SourceProblem(
    string Key,
    long ElementId,
    string Category,
    string Name,
    string Problem,
    bool Omitted);

/// <summary>
/// A revision export, plus every element that could not be exported.
/// </summary>
public sealed record MassingInput(
    IReadOnlyList<SourceMesh> Meshes,
    IReadOnlyList<SourceProblem> Problems,
    Point3 OriginMm,
    int SourceElements);
