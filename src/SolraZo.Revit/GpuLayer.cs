using System.Windows.Media;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// One colour group of a rendered view: a mesh with its fill and cap colours, line weight and
/// lift in millimetres, and whether it is drawn as a ghost.
/// </summary>
public sealed record GpuLayer(
    string Key, MassingMesh Mesh, Color Color, Color CapColor, double LinesMm, double LiftMm,
    bool Ghost);
