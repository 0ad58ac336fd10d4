using System.Collections.Generic;
using Autodesk.Revit.DB;
using SolraZo.Core;

namespace SolraZo.Revit;

/// <summary>
/// A reviewable replacement proposal for one solid.
/// </summary>
internal sealed record ReplacementProposal(
    Solid Solid,
    GeometryReplacement Record,
    IReadOnlyList<Triangle> OriginalPreview,
    IReadOnlyList<Triangle> ProposedPreview,
    bool OriginalIsBounds) : IDisposable
{
    /// <summary>
    /// Frees only the solid; a copy made with 'with' shares it, so dispose once.
    /// </summary>
    public void Dispose()
    {
        Solid.Dispose();
    }
}
