using System.Collections.Generic;
using System.Collections.Immutable;

namespace SolraZo.Core;

// A printable part of the model. Most models are single-part; only
// oversized (overhanging) element cells are split into tiled parts.
//
// AssemblyOffsetMm and Triangles are the mm-frame fields. Id is unique
// (P0001-style), the key the part package names the part's files by.
public record PrintPart(
    string Id,
    int Cell,
    Point3 AssemblyOffsetMm,
    IReadOnlyList<Triangle> Triangles,
    IReadOnlyList<long> CandidateSourceIds
    );
