namespace SolraZo.Core;

public sealed record MassingResult(
    IReadOnlyList<MassingTile> Tiles,
    double PitchMm,
    double SealGapsMm,
    ThinPartPolicy ThinParts,
    int GridX,
    int GridY,
    int GridZ,
    long SurfaceCells,
    long FilledCells,
    long SealedCells,
    long ThickenedCells,
    long RepairCells,
    long SolidCells,
    Bounds PrintBoundsMm,
    IReadOnlyList<MassingNote> Notes,
    IReadOnlyList<MassingStage> Stages,
    long PeakManagedBytes,
    // boxes (mm) around each sealed region
    IReadOnlyList<Bounds> SealedRegionsMm,
    // preview meshes
    MassingPreview? Preview = null)
{
    /// <summary>
    /// Totals are recomputed from the tiles on every access.
    /// </summary>
    public int Triangles => Tiles.Sum(t => t.Mesh.TriangleCount);
    public int Shells => Tiles.Sum(t => t.Check.Shells);

    /// <summary>
    /// Requires at least one tile, so an empty result is never exportable, plus every tile
    /// watertight and no blocking note.
    /// </summary>
    public bool Exportable => Tiles.Count > 0 && Tiles.All(t => t.Check.Watertight)
                              && !Notes.Any(n => n.Kind == MassingNoteKind.Blocking);

    /// <summary>
    /// One cell is a cube of side PitchMm; a 0.5 mm pitch gives 0.125 mm³.
    /// </summary>
    public double CellVolumeMm3 => PitchMm * PitchMm * PitchMm;
}

/// <summary>Whole-model preview meshes: the model, the thickened model and the sealed solid,
/// with their resolution factor.</summary>
public sealed record MassingPreview(
    MassingMesh Model,
    MassingMesh Thickened,
    MassingMesh Sealed,
    int Factor);

/// <summary>Raised when the model is too large for the chosen pitch. Carries a pitch that fits.</summary>
public sealed class MassingTooLargeException(string message, double suggestedPitch)
    : Exception(message)
{
    public double SuggestedPitch { get; } = suggestedPitch;
}
