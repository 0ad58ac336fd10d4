/*
 * Holds one geometry pass's Revit solids with its results and diagnostics in mutable collections
 * that callers fill and read, and owns the solids so disposing the snapshot frees them.
 */
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

internal sealed class GeometrySnapshot : IDisposable
{
    public List<SourceSolid> Solids { get; } = new();
    /// <summary>
    /// Has no initializer, so it stays null until a caller assigns it.
    /// </summary>
    public List<PrintPart> InteriorParts { get; set; }
    public double InteriorPitch { get; set; }
    public Point3? UnfilledSourceOriginMm { get; set; }
    public List<string> Notes { get; } = new();
    public List<RepresentationDecision> RepresentationDecisions { get; } = new();
    public List<GeometryFailure> Failures { get; } = new();
    public List<GeometryReplacement> Replacements { get; } = new();
    public List<double> NaturalZSeams { get; } = new();
    public Dictionary<long, long> TriangleContributions { get; } = new();
    public int JoinFallbacks { get; set; }
    public Point3 SourceOriginMm { get; set; }
    /// <summary>
    /// Defaults to a rectangular frame with all five flags enabled.
    /// </summary>
    public RemodelingOptions Remodeling { get; set; } = new(WindowTreatment.RectangularFrame, true, true, true, true, true);
    public Bounds PrintBounds { get; set; } = new(0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Releases only the wrapped solids in Solids, so they must not be read afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var solid in Solids)
            solid.Solid.Dispose();
    }
}
