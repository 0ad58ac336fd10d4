/*
 * Records for interior preparation: closure proposals pairing original triangles with patch
 * triangles, and reference enclosure meshes, openings and issues.
 */
namespace SolraZo.Core;

public record ClosureProposal(string Key,long[] ElementIds,string Description,IReadOnlyList<Triangle> Original,IReadOnlyList<Triangle> Patch,bool Supported=true);
public record EnclosureReference(IReadOnlyList<EnvelopeMesh> Meshes,IReadOnlyList<EnvelopeOpening> Openings,IReadOnlyList<ExteriorIssue> Issues);
public record InteriorPreparationResult(ExteriorResult Exterior,IReadOnlyList<ClosureProposal> Closures);
