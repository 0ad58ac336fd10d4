using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Security.Cryptography;
using CoreIssue = SolraZo.Core.ExteriorIssue;

namespace SolraZo.Revit;

/// <summary>
/// Equality compares list references, not contents; the lists stay mutable after construction.
/// </summary>
internal sealed record ExteriorInput(
    List<SolraZo.Core.EnvelopeMesh> Meshes,
    List<SolraZo.Core.EnvelopeOpening> Openings,
    List<CoreIssue> Issues,
    List<long> RemovedDetails,
    SolraZo.Core.Point3 SourceOriginMm);
