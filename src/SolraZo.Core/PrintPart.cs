using System.Collections.Generic;
using System.Collections.Immutable;

namespace SolraZo.Core;

// A printable part of a PrintAssembly. Most assemblies are single-part; only
// oversized (overhanging) element cells are split into tiled parts.
//
// AssemblyOffsetMm and Triangles are the mm-frame fields. Id is unique
// (<ElementId>-<Cell> + tile suffix), the durable key a renderer uses to join
// a part with device telemetry.
public record PrintPart(
    string Id,
    int Cell,
    Point3 AssemblyOffsetMm,
    IReadOnlyList<Triangle> Triangles,
    IReadOnlyList<long> CandidateSourceIds
    );
