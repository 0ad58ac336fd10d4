namespace SolraZo.Revit;

/// <summary>
/// A solid plus the source solids that matched it.
/// </summary>
/// <param name="Solid">The matched solid.</param>
/// <param name="Sources">Source solids that matched this solid.</param>
internal sealed record RecoveryGroup(
    Autodesk.Revit.DB.Solid Solid,
    IReadOnlyList<SourceSolid> Sources);
