/*
 * Immutable record describing a proposed solid base under terrain, with its geometry and validity.
 */
namespace SolraZo.Core;

/// <summary>
/// Approved defaults to false unless the caller passes true.
/// </summary>
public record TerrainBaseProposal(
    bool IsValid,
    string? FailureReason,
    double ThicknessMm,
    double LowestZ,
    double BaseZ,
    bool HasHoles,
    int HoleCount,
    int BoundaryVertexCount,
    IReadOnlyList<Triangle> SideWalls,
    IReadOnlyList<Triangle> Underside,
    IReadOnlyList<Triangle> FullSolidMesh,
    bool Approved = false);
