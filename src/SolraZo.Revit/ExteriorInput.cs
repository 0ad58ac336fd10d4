/*
 * Record bundling envelope meshes, openings, issues, removed detail IDs and the source origin
 * point.
 */
using SolraZo.Core;

namespace SolraZo.Revit;

internal sealed record ExteriorInput(
    List<EnvelopeMesh> Meshes,
    List<EnvelopeOpening> Openings,
    List<ExteriorIssue> Issues,
    List<long> RemovedDetails,
    Point3 SourceOriginMm);
