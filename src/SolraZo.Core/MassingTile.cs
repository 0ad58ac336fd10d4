namespace SolraZo.Core;

/// <summary>
/// One piece of the mass, to be printed on its own: its number, its place in the grid of pieces, its mesh,
/// the check of that mesh, and its bounds in millimetres.
/// </summary>
public sealed record MassingTile(
    int Number,
    int Column,
    int Row,
    int Layer,
    MassingMesh Mesh,
    MeshCheck Check,
    Bounds BoundsMm);
