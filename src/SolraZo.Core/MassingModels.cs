using System;
using System.Collections.Generic;
using System.Linq;

namespace SolraZo.Core;

/// <summary>
/// One output tile: its mesh, its verification verdict, its place in the tile grid and layer, and its
/// bounds in millimetres.
/// </summary>
public sealed record MassingTile(
    int Number, int Column, int Row, int Layer,
    MassingMesh Mesh, MeshCheck Check, Bounds BoundsMm, string Name = "");

/// <summary>
/// The whole result of a pass: the tiles, the run of what was done, and the numbers and notes the report
/// section prints from.
/// </summary>
public sealed record MassingResult(
    IReadOnlyList<MassingTile> Tiles,
    double PitchMm,
    double SealGapsMm,
    ThinPartPolicy ThinParts,
    int SpanX, int SpanY, int SpanZ,
    long SurfaceAmount,
    long FilledAmount, long SealedAmount, long ThickenedAmount, long RepairAmount, long SolidAmount,
    Bounds PrintBoundsMm,
    IReadOnlyList<MassingNote> Notes,
    IReadOnlyList<MassingStage> Stages,
    long PeakManagedBytes,
    IReadOnlyList<Bounds> SealedRegionsMm,
    MassingPreview Preview,
    IReadOnlyList<KitPiece>? Kit = null,
    long OverhangAmount = 0)
{
    /// <summary>The printing kit — what it is, also when nothing is printed at all.</summary>
    public IReadOnlyList<KitPiece> KitPieces => Kit ?? Array.Empty<KitPiece>();
    /// <summary>
    /// Recomputed on every read by walking all tiles, with nothing cached. An empty tile list gives
    /// 0, and a total past int.MaxValue throws OverflowException instead of wrapping.
    /// </summary>
    public int Triangles => Tiles.Sum(t => t.Mesh.TriangleCount);
    /// <summary>
    /// Adds up each tile's own shell count, so two tiles with 1 shell each give 2 here.
    /// </summary>
    public int Shells => Tiles.Sum(t => t.Check.Shells);

    /// <summary>True when there is something to write out and nothing blocks writing it.</summary>
    public bool Exportable => Tiles.Count > 0 && Tiles.All(t => t.Check.Watertight)
        && Notes.All(n => n.Kind != MassingNoteKind.Blocking);

    /// <summary>One voxel's volume.</summary>
    public double UnitVolumeMm3 => PitchMm * PitchMm * PitchMm;
}
