using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>The axis a cut plane is orthogonal to.</summary>
public enum Axis { X, Y, Z }

/// <summary>
/// What the export options screen plans its cells from: the print bounds and the seams where
/// separate components already meet.
/// </summary>
/// <param name="Bounds">Bounds of the model at print scale, in millimetres.</param>
/// <param name="NaturalCuts">Planes between components, as the axis they cross and their position.</param>
public sealed record ExportPreview(Bounds Bounds, IReadOnlyList<(Axis Axis, double Position)> NaturalCuts);
